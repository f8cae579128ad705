/*
 * Holds the data for a byte-driven state machine: a list of byte patterns and a list of state
 * rows. Each row maps each of the 256 byte values to a next-state index, and AcsmFailState (-1)
 * marks that there is no transition. The constructor creates both lists empty and calls
 * Utf8Punc.InitXlatcase.
 */
using System;
using System.Collections.Generic;

namespace Alvotia.EasySocket.Common
{
    public class Acsm
    {
        public const int MaxStrBuffer = 1000;
        public const int AlphabetSize = 256;
        public const int MaxKeywordLen = 128;
        public const int MaxPatterns = 40000;
        public const int AcsmFailState = -1;

        public int AcsmMaxStates;
        public int AcsmNumStates;

        public List<AcsmPattern> AcsmPatterns;
        public List<AcsmStatetable> AcsmStateTable;

        public int TotalPattern {
            get { return AcsmPatterns.Count; }
        }

        public Acsm()
        {
            AcsmPatterns = new List<AcsmPattern>();
            AcsmStateTable = new List<AcsmStatetable>();
            Utf8Punc.InitXlatcase();
        }

        public class AcsmPattern
        {
            public byte[] Pattern;

            /// <summary>
            /// Copies the first len bytes, so later changes to data do not reach Pattern; a len
            /// past the end of data makes Array.Copy throw.
            /// </summary>
            public AcsmPattern(byte[] data, long len)
            {
                Pattern = new byte[len];
                Array.Copy(data, 0, Pattern, 0, len);
            }

            public int Length {
                get { return Pattern.Length; }
            }
        }

        public class AcsmStatetable
        {
            public int[] NextState;
            public int FailState;
            public int LongestPatternIndex;

            public AcsmStatetable()
            {
                LongestPatternIndex = AcsmFailState;
                NextState = new int[AlphabetSize];
                for (var i = 0; i < AlphabetSize; i++)
                {
                    NextState[i] = AcsmFailState;
                }
            }
        }
    }
}
