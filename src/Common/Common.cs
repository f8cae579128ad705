/*
 * Finds and masks listed words in text, and supplies small HTTP, logging and ping helpers.
 * DirtyDetect reads a word list once through Init, normalizes each entry with Utf8Punc
 * (punctuation dropped, full-width ASCII folded to half-width, letters upper-cased through a table
 * that InitXlatcase fills), and compiles the entries into an Aho-Corasick style state table.
 * DirtyCheck and DirtyReplace then run UTF-8 bytes through that table in three passes: over all
 * bytes, over only the ASCII letters, and over only the remaining bytes. DirtyDetect and HTTP
 * write errors through Log, whose logger factory must be set by an Initialize overload before the
 * first log call. HTTP wraps HttpWebRequest for callback-based and blocking calls, and PingTool
 * gathers round-trip times for a set of hosts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using log4net;
using log4net.Config;
using log4net.Util;

namespace Alvotia.EasySocket.Common
{
	/// <summary>
	/// 脏字检测类
	/// 在程序初始时需先调用Init函数
	/// </summary>
	public class DirtyDetect
	{
		/// <summary>
		/// Guards creation of the singleton, loading in Init and clearing in UnInit.
		/// </summary>
		private static readonly object _Locker = new object();
		private static DirtyDetect _Instance;
		/// <summary>
		/// Compiled table; null until a load succeeds, and every check or replace returns -1 while
		/// it is null.
		/// </summary>
		private Acsm _AcsmHandle;
		private string _DirtyFile;

		public string DirtyFile
		{
			get { return _DirtyFile; }
		}

		/// <summary>
		/// Returns 0 at once if a table is already loaded, so a later Init with another path is
		/// ignored; otherwise loads configPath and returns 0 on success or -1 when the file is
		/// missing or compiling fails. The outer check skips the lock once loaded, and the inner
		/// one stops two threads from loading together.
		/// </summary>
		public static int Init(string configPath)
		{
			if (Instance._AcsmHandle!=null) return 0;
			lock (_Locker)
			{
				if (Instance._AcsmHandle!=null) return 0;
				Instance._DirtyFile = configPath;
				return Instance.LoardDirty(Instance._DirtyFile);
			}
		}

		/// <summary>
		/// The next Instance access builds an empty object, so checks return -1 until Init runs
		/// again.
		/// </summary>
		public static void UnInit()
		{
			lock (_Locker)
			{
				_Instance = null;
			}
		}

		private DirtyDetect()
		{
			_DirtyFile = "";
			_AcsmHandle = null;
		}

		/// <summary>
		/// The ?? inside the lock keeps a second thread from replacing an instance that another
		/// thread has just made.
		/// </summary>
		public static DirtyDetect Instance
		{
			get
			{
				if(_Instance == null)
				lock(_Locker)
					_Instance = _Instance ?? new DirtyDetect();
				return _Instance;
			}
		}

		/// <summary>
		/// Returns the pass code from AcsmSearch: 3 for a hit on the filtered text, 1 for a hit on
		/// its ASCII letters alone, 2 for a hit on its other bytes, 0 for none, and -1 when nothing
		/// is loaded or the text is longer than Acsm.MaxStrBuffer bytes.
		/// </summary>
		public int DirtyCheck(string msg)
		{
			if (_AcsmHandle == null)
				return -1;
			var b = Encoding.UTF8.GetBytes(msg);
			return AcsmSearch(b, b.Length);
		}
		public int DirtyCheck(byte[] dirtyWord)
		{
			if (_AcsmHandle == null)
				return -1;
			return AcsmSearch(dirtyWord, dirtyWord.Length);
		}

		/// <summary>
		/// This returns -1 with dest unchanged when nothing is loaded.
		/// </summary>
		public int DirtyReplace(string msg, out string dest)
		{
			if (_AcsmHandle == null)
			{
				dest = msg;
				return -1;
			}
			// Masking works on UTF-8 bytes, so each masked byte becomes its own '*' and a
			// three-byte character turns into "***".
			var b = Encoding.UTF8.GetBytes(msg);
			// count is 1 when any pass masked something and 0 when nothing matched; on -1 for
			// over-long text the bytes are untouched and dest decodes them unchanged.
			var count = AcsmPatternReplace(b, b.Length);
			dest = Encoding.UTF8.GetString(b);
			return count;
		}
		public int DirtyReplace(byte[] msgBytes)
		{
			if (_AcsmHandle == null) return -1; 
			return AcsmPatternReplace(msgBytes, msgBytes.Length);
		}
		
		/// <summary>
		/// Lines are trimmed; empty lines and lines containing '#' anywhere are skipped, and only
		/// the text before the first tab is used. Patterns beyond Acsm.MaxPatterns are dropped with
		/// a log entry, but the ones read so far are still compiled.
		/// </summary>
		private int LoardDirty(string configPath)
		{
			if (!File.Exists(configPath))
			{
				Log.GetLogger().ErrorFormat("dirty file {0} is not exist!", configPath);
				return -1;
			}
			// Assigned before reading so AcsmAddPattern and AcsmCompile can fill it; a failed
			// compile resets it to null below.
			_AcsmHandle = new Acsm();
			StreamReader dirtyFile = new StreamReader(configPath);
			string line;
			while ((line = dirtyFile.ReadLine()) != null)
			{
				line = line.Trim();
				if (!line.Any() || line.Contains("#"))
					continue;
				var valus = line.Split('\t');
				var buf = Encoding.UTF8.GetBytes(valus[0]);
				var addedRes = AcsmAddPattern(buf);
				if (addedRes == -1)
				{
					Log.GetLogger().ErrorFormat("dirty patterns reached MAX_PATTERN, the rest patterns will be ignored");
					break;
				}
			}
			dirtyFile.Close();
			if (AcsmCompile() == -1)
			{
				_AcsmHandle = null;
				Log.GetLogger().ErrorFormat("compile dirty handle failed");
				return -1;
			}
			Log.GetLogger().InfoFormat("Load dirty file {0} ok, AcsmPatterns:{1}", configPath, _AcsmHandle.AcsmPatterns.Count);
			return 0;
		}
		/// <summary>
		/// Truncates the raw bytes to Acsm.MaxKeywordLen - 1, then normalizes them with the same
		/// StringFilter used on search input, so both sides compare upper-case, punctuation-free
		/// bytes. An entry that filters to nothing, such as "!!", is skipped yet still returns 0.
		/// </summary>
		private int AcsmAddPattern( byte[] pat)
		{
			if (_AcsmHandle.AcsmPatterns.Count >= Acsm.MaxPatterns)
			{
				Log.GetLogger().ErrorFormat("added patterns reach MAX_PATTERN {0}", Acsm.MaxPatterns);
				return -1;
			}
			var len = pat.Length > Acsm.MaxKeywordLen - 1 ? Acsm.MaxKeywordLen - 1 : pat.Length;
			var buf = new byte[len];
			// n is the count of bytes written and never exceeds len; e.g. "a,Ｂ" (5 bytes) filters
			// to "AB" with n = 2.
			var n = Utf8Punc.StringFilter(buf, pat, len, 0);
			if (n != 0)
			{
				var p = new Acsm.AcsmPattern(buf, n);
				_AcsmHandle.AcsmPatterns.Add(p);
			}
			return 0;
		}
		/// <summary>
		/// Sizes the table for the case where no prefixes are shared: one root plus one state for
		/// each unit of every pattern's Length. Patterns "AB" and "AC" give 1 + 2 + 2 = 5 slots, of
		/// which the trie uses four (root, A, AB, AC).
		/// </summary>
		private int AcsmCompile()
		{
			_AcsmHandle.AcsmMaxStates = 1;
			for (var i = 0; i < _AcsmHandle.TotalPattern; i++)
			{
				_AcsmHandle.AcsmMaxStates += _AcsmHandle.AcsmPatterns[i].Length;
			}

			_AcsmHandle.AcsmNumStates = 0;
			for (var i = 0; i < _AcsmHandle.AcsmMaxStates; i++)
			{
				var node = new Acsm.AcsmStatetable();
				_AcsmHandle.AcsmStateTable.Add(node);
			}

			for (var i = 0; i < _AcsmHandle.TotalPattern; i++)
			{
				if (AddPatternStates(i) == -1)
				{
					Log.GetLogger().ErrorFormat("acsm compiling failed: add pattern state failed");
					return -1;
				}
			}
			// Any byte the root has no edge for now loops back to the root, which gives every
			// failure walk in BuildDfa a place to stop.
			for (var i = 0; i < Acsm.AlphabetSize; i++)
			{
				if (_AcsmHandle.AcsmStateTable[0].NextState[i] == Acsm.AcsmFailState)
				{
					_AcsmHandle.AcsmStateTable[0].NextState[i] = 0;
				}
			}

			if (BuildDfa() == -1)
			{
				Log.GetLogger().ErrorFormat("acsm compiling failed: build DFA failed");
				return -1;
			}
			return 0;
		}
		/// <summary>
		/// Visits states breadth-first, so a state's failure target, which is shallower, is final
		/// before its children use it. For each existing edge the child's failure is found by
		/// following failure links from the parent until some state has an edge on the same byte;
		/// each missing edge is copied from the failure state, so search never walks failure links.
		/// A child also takes over its failure state's pattern: with "ABC" and "B", the state for
		/// "AB" fails to the "B" state and reports "B".
		/// </summary>
		private int BuildDfa()
		{
			int i;
			int FSi = 0, n, m;
			var q = new Queue();

			// Depth-one states fail to the root; root self-loops (value 0) are skipped so the root
			// is never queued.
			for (n = 0; n < Acsm.AlphabetSize; n++)
			{
				m = _AcsmHandle.AcsmStateTable[0].NextState[n];
				if (m != Acsm.AcsmFailState && m != 0)
				{
					q.Enqueue(m);
					_AcsmHandle.AcsmStateTable[m].FailState = 0;
				}
			}

			while (q.Count > 0)
			{
				i = (int)q.Dequeue();
				for (n = 0; n < Acsm.AlphabetSize; n++)
				{
					m = _AcsmHandle.AcsmStateTable[i].NextState[n];
					if (m != Acsm.AcsmFailState)
					{
						q.Enqueue(m);
						FSi = _AcsmHandle.AcsmStateTable[i].FailState;
						int fsm;
						// Terminates because the root has an edge for every byte after
						// AcsmCompile.
						while ((fsm = _AcsmHandle.AcsmStateTable[FSi].NextState[n]) == Acsm.AcsmFailState)
						{
							FSi = _AcsmHandle.AcsmStateTable[FSi].FailState;
						}
						_AcsmHandle.AcsmStateTable[m].FailState = fsm;
						if (_AcsmHandle.AcsmStateTable[fsm].LongestPatternIndex != -1)
						{
							AddMatchListEntry(m, _AcsmHandle.AcsmStateTable[fsm].LongestPatternIndex);
						}
					}
					else
					{
						// The failure state's row is already complete because that state was
						// dequeued earlier.
						_AcsmHandle.AcsmStateTable[i].NextState[n] = _AcsmHandle.AcsmStateTable[_AcsmHandle.AcsmStateTable[i].FailState].NextState[n];
					}
				}
			}

			return 0;
		}

		/// <summary>
		/// Follows the longest prefix already in the trie, then adds one new state per remaining
		/// byte, numbering states in creation order from 1 (0 is the root). With "AB" then "AC",
		/// "AB" creates states 1 and 2, "AC" reuses 1 and creates 3, and the last state reached
		/// records the pattern.
		/// </summary>
		private int AddPatternStates(int patternIndex)
		{
			var p = _AcsmHandle.AcsmPatterns[patternIndex];
			var n = p.Pattern.Length;
			var pat = p.Pattern;
			var state = 0;

			var k = 0;
			while (n > 0)
			{
				var index = _AcsmHandle.AcsmStateTable[state].NextState[pat[k]];
				if (index == Acsm.AcsmFailState)
				{
					break;
				}
				state = index;
				n--;
				k++;
			}

			while (n > 0)
			{
				_AcsmHandle.AcsmNumStates++;
				if (_AcsmHandle.AcsmNumStates >= _AcsmHandle.AcsmMaxStates)
				{
					Log.GetLogger().ErrorFormat("patterns state table is running out" );
					return -1;
				}
				_AcsmHandle.AcsmStateTable[state].NextState[pat[k]] = _AcsmHandle.AcsmNumStates;
				state = _AcsmHandle.AcsmNumStates;
				n--;
				k++;
			}

			AddMatchListEntry(state, patternIndex);
			return 0;
		}

		/// <summary>
		/// Filters the input exactly as patterns were filtered and returns the code of the first
		/// pass that reaches a state holding a pattern. Since punctuation is already removed, "b,a
		/// d" filters to "BAD" and matches a pattern "BAD" in the first pass.
		/// </summary>
		private int AcsmSearch(byte[] tx, int n)
		{
			int curState;
			var output = new byte[Acsm.MaxStrBuffer];
			// Checked before filtering because output holds only Acsm.MaxStrBuffer bytes.
			if (n > Acsm.MaxStrBuffer)
			{
				Log.GetLogger().ErrorFormat("checked string is too long(MAX_STR_BUFFER=%u)", Acsm.MaxStrBuffer);
				return -1;
			}

			var outLen = Utf8Punc.StringFilter(output, tx, n, 0);

			var stateTable = _AcsmHandle.AcsmStateTable;
			//---直接匹配模式---
			var i = 0;
			var len = outLen;
			curState = 0;
			while (i < len)
			{
				curState = stateTable[curState].NextState[output[i]];
				if (stateTable[curState].LongestPatternIndex != -1)
				{
					return 3;
				}
				i++;
			}

			//---字母模式---
			i = 0;
			// With text "b1a2d" the filtered bytes are "B1A2D": the first pass misses it, but this
			// pass reads "BAD" and returns 1.
			curState = 0;
			while (i < len)
			{
				if (!Utf8Punc.IS_ASCII_ALPHA(output[i]))
				{
					i++;
					continue;
				}
				curState = stateTable[curState].NextState[output[i]];
				if (stateTable[curState].LongestPatternIndex != -1)
				{
					return 1;
				}
				i++;
			}

			//---返回其它模式---
			i = 0;
			// Skips ASCII letters, so a pattern of digits or multi-byte characters is found even
			// with letters placed between its parts.
			curState = 0;
			while (i < len)
			{
				if (Utf8Punc.IS_ASCII_ALPHA(output[i]))
				{
					i++;
					continue;
				}
				curState = stateTable[curState].NextState[output[i]];
				if (stateTable[curState].LongestPatternIndex != -1)
				{
					return 2;
				}
				i++;
			}
            return 0;
		}

		/// <summary>
		/// Each pass marks hits with '*' in its own copy, and at the end every input byte that any
		/// copy starred becomes '*'. The copies line up with the input because StringReplace maps
		/// each input byte to exactly one output byte.
		/// </summary>
		private int AcsmPatternReplace(byte[] tx, int n)
		{
			int curState;
			var result = 0;
			var outbuf1 = new byte[Acsm.MaxStrBuffer];
			var outbuf2 = new byte[Acsm.MaxStrBuffer];
			var outbuf3 = new byte[Acsm.MaxStrBuffer];

			var stateTable = _AcsmHandle.AcsmStateTable;
			if (n > Acsm.MaxStrBuffer)
			{
				Log.GetLogger().ErrorFormat("checked string is too long(MAX_MSG_LEN=%u)", Acsm.MaxStrBuffer);
				return -1;
			}

			// Punctuation becomes '+' and a full-width letter becomes its upper-case letter plus
			// two '-', e.g. "aＢ!" (5 bytes) becomes "AB--+".
			Utf8Punc.StringReplace(outbuf1, tx, n);
			Array.Copy(outbuf1, outbuf2, n);
			Array.Copy(outbuf1, outbuf3, n);

			//---直接匹配模式---
			curState = 0;
			var len = 0;
			// '-' padding is skipped but '+' is fed in, and since no stored pattern holds
			// punctuation, a '+' breaks a match, unlike in AcsmSearch where punctuation is
			// dropped.
			for (var i = 0; i < n; i++)
			{
				if (outbuf1[i] == '-')
					continue;
				curState = stateTable[curState].NextState[outbuf1[i]];
				if (stateTable[curState].LongestPatternIndex != -1)
				{
					len = _AcsmHandle.AcsmPatterns[stateTable[curState].LongestPatternIndex].Length;
					// Extends the hit over up to two trailing '-' so the padding of a full-width
					// last letter is starred too.
					if (i + 1 < n && outbuf1[i + 1] == '-')
					{
						i++;
						if (i + 1 < n && outbuf1[i + 1] == '-')
							i++;
					}

					// Walks back starring every byte while counting only non-'-' bytes toward the
					// pattern length; pattern "AB" on "AB--" ends at index 3 and stars indexes 3,
					// 2, 1 and 0.
					var m = i;
					for (var k = 0; k < len;)
					{
						if (outbuf1[m] != '-' || outbuf1[m] == '*')
							k++;

						outbuf1[m] = (byte)'*';
						m--;
					}
					result = 1;
				}
			}

			//---字母模式---
			curState = 0;
			for (var i = 0; i < n; i++)
			{
				if (!Utf8Punc.IS_ASCII_ALPHA(outbuf2[i]))
					continue;
				curState = stateTable[curState].NextState[outbuf2[i]];
				if (stateTable[curState].LongestPatternIndex != -1)
				{
					len = _AcsmHandle.AcsmPatterns[stateTable[curState].LongestPatternIndex].Length;
					if (i + 1 < n && outbuf2[i + 1] == '-')
					{
						i++;
						if (i + 1 < n && outbuf2[i + 1] == '-')
							i++;
					}

					// Counts letters and bytes already starred by an earlier hit; letters are
					// starred, a '-' only when one of the two bytes before it is a letter, and
					// digits, '+' and other bytes between are left as they are.
					var m = i;
					for (var k = 0; k < len;)
					{
						if (Utf8Punc.IS_ASCII_ALPHA(outbuf2[m]) || outbuf2[m] == '*')
							k++;
						if (Utf8Punc.IS_ASCII_ALPHA(outbuf2[m]))
						{
							outbuf2[m] = (byte)'*';
						}
						else if (outbuf2[m] == '-')
						{
							if (!(m - 1 < 0 || !Utf8Punc.IS_ASCII_ALPHA(outbuf2[m - 1])) || !(m - 2 < 0 || !Utf8Punc.IS_ASCII_ALPHA(outbuf2[m - 2])))
								outbuf2[m] = (byte)'*';
						}

						m--;
					}
					result = 1;
				}
			}

			//---其它类型---
			len = n;
			curState = 0;
			for (var i = 0; i < len; i++)
			{
				if (Utf8Punc.IS_ASCII_ALPHA_OR_NUMBER(outbuf3[i]) || outbuf3[i] == '+' || outbuf3[i] == '-')
					continue;
				curState = stateTable[curState].NextState[outbuf3[i]];
				if (stateTable[curState].LongestPatternIndex != -1)
				{
					var m = _AcsmHandle.AcsmPatterns[stateTable[curState].LongestPatternIndex].Length;
					var pos = i;
					// Stars such bytes back from the hit until the pattern length is covered,
					// leaving skipped bytes between them untouched.
					for (var k = 0; k < m;)
					{
						if (!(Utf8Punc.IS_ASCII_ALPHA_OR_NUMBER(outbuf3[pos]) || (outbuf3[pos] == '+') || (outbuf3[pos] == '-')) || (outbuf3[pos] == '*'))
						{
							outbuf3[pos] = (byte)'*';
							k++;
						}
						pos--;
					}
					result = 1;
				}
			}

			for (var i = 0; i < n; i++)
			{
				if (outbuf1[i] == '*' || outbuf2[i] == '*' || outbuf3[i] == '*')
					tx[i] = (byte)'*';
			}
			return result;
		}

		/// <summary>
		/// Keeps the longest pattern per state; on equal lengths the earlier index stays.
		/// </summary>
		private void AddMatchListEntry(int state, int patternIndex)
		{
			var longest = _AcsmHandle.AcsmStateTable[state].LongestPatternIndex;
			if (longest < 0 || _AcsmHandle.AcsmPatterns[longest].Length < _AcsmHandle.AcsmPatterns[patternIndex].Length)
			{
				_AcsmHandle.AcsmStateTable[state].LongestPatternIndex = patternIndex;
			}
		}
	}

	/// <summary>
	/// utf8标点转换
	/// </summary>
	internal class Utf8Punc
	{
		/// <summary>
		/// Pairs one ASCII byte (Dbc) with the three UTF-8 bytes of its full-width form (Sbc) for
		/// dbc_sbc_exchange.
		/// </summary>
		public class DSUtf8T
		{
			public byte Dbc;
			public byte[] Sbc = new byte[3];
		}
		/// <summary>
		/// Bounds are UTF-8 byte sequences packed into one number with the first byte highest: E2
		/// 80 80 becomes 0xE28080.
		/// </summary>
		public const long GeneralPuncPart1Start = (0xE2L << 16) + (0x80L << 8) + 0x80L;
		public const long GeneralPuncPart1End = (0xE2L << 16) + (0x80L << 8) + 0xBFL;
		public const long GeneralPuncPart2Start = (0xE2L << 16) + (0x81L << 8) + 0x80L;
		public const long GeneralPuncPart2End = (0xE2L << 16) + (0x81L << 8) + 0xAFL;
		public const long CjkPuncStart = (0xE3L << 16) + (0x80L << 8) + 0x80L;
		public const long CjkPuncEnd = (0xE3L << 16) + (0x80L << 8) + 0xBFL;
		public const long AsciiStart = 0L;
		public const long AsciiEnd = 127L;
		public const long AsciiSbcPart1Start = (0xEFL << 16) + (0xBCL << 8) + 0x81L;
		public const long AsciiSbcPart1End = (0xEFL << 16) + (0xBCL << 8) + 0xBFL;
		public const long AsciiSbcPart2Start = (0xEFL << 16) + (0xBDL << 8) + 0x80L;
		public const long AsciiSbcPart2End = (0xEFL << 16) + (0xBDL << 8) + 0x9FL;
		public const long SmallLatinPuncStart = (0xEFL << 16) + (0xB9L << 8) + 0x90L;
		public const long SmallLatinPuncEnd = (0xEFL << 16) + (0xB9L << 8) + 0xAFL;
		public const long LatinPuncStart = (0xC2L << 8) + 0xA0L;
		public const long LatinPuncEnd = (0xC2L << 8) + 0xBFL;
		public const long LatinPuncMultiply = (0xC3L << 8) + 0x97L;
		public const long LatinPuncDivid = (0xC3L << 8) + 0xB7L;
		public const long AsciiNumberStart = 0x30L;
		public const long AsciiNumberEnd = 0x30L + 0x09L;
		public const long AsciiAlphaUpperStart = 0x41L;
		public const long AsciiAlphaUpperEnd = 0x5AL;
		public const long AsciiAlphaLowerStart = 0x61L;
		public const long AsciiAlphaLowerEnd = 0x7AL;
		public const byte UnicodeDbcSp = 32;
		public const byte UnicodeDbcStart = 33;
		public const byte UnicodeDbcEnd = 126;
		/// <summary>
		/// 0x3000 is the ideographic space; 0xFF01 to 0xFF5E are the full-width forms of ASCII 33
		/// to 126, and SubSbcDbc is the 0xFEE0 gap between them, so 'A' 0x41 maps to 0xFF21.
		/// </summary>
		public const ushort UnicodeSbcSp = 0x3000;
		public const ushort UnicodeSbcStart = 0xFF00 + 1;
		public const ushort UnicodeSbcEnd = 0xFF5E;
		public const ushort SubSbcDbc = 0xFF00 - 32;
		/// <summary>
		/// Marker bits of a three-byte UTF-8 sequence: lead byte 1110xxxx, continuation bytes
		/// 10xxxxxx.
		/// </summary>
		public const byte Utf83T = 0xE0;
		public const byte Utf82T = 0x80;
		public const byte Utf81T = 0x80;
		/// <summary>
		/// All zero until InitXlatcase fills it, so InitXlatcase must run before any pattern is
		/// loaded or text checked.
		/// </summary>
		private static readonly byte[] Xlatcase = new byte[256];
		public static bool IS_ASCII_NUMBER(long c)
		{
			return c >= AsciiNumberStart && c <= AsciiNumberEnd;
		}
		public static bool IS_ASCII_UPPER_ALPHA(long c)
		{
			return c >= AsciiAlphaUpperStart && c <= AsciiAlphaUpperEnd;
		}
		public static bool IS_ASCII_LOWER_ALPHA(long c)
		{
			return c >= AsciiAlphaLowerStart && c <= AsciiAlphaLowerEnd;
		}
		public static bool IS_ASCII_ALPHA(long c)
		{
			return IS_ASCII_UPPER_ALPHA(c) || IS_ASCII_LOWER_ALPHA(c);
		}
		public static bool IS_ASCII_ALPHA_OR_NUMBER(long c)
		{
			return IS_ASCII_NUMBER(c) || IS_ASCII_ALPHA(c);
		}
		/// <summary>
		/// Covers every byte up to 127 that is not a letter or digit, so space and control
		/// characters count as punctuation and are dropped or turned into '+'.
		/// </summary>
		public static bool IS_ASCII_PUNC_OR_SYMBOL(long c)
		{
			return c <= AsciiEnd && !IS_ASCII_ALPHA_OR_NUMBER(c);
		}

		/// <summary>
		/// Drops ASCII punctuation, Latin-1 punctuation (C2 A0..BF), the multiplication and
		/// division signs, general punctuation (E2 80 and E2 81 ranges), CJK punctuation (E3 80
		/// xx), small form variants (EF B9 90..AF) and full-width punctuation, and folds full-width
		/// letters and digits to one byte. With flag 0 kept bytes go through Xlatcase. The return
		/// value equals the bytes written, since len loses one per byte dropped or folded away; a
		/// null dest or src returns srcLen uncopied.
		/// </summary>
		public static int StringFilter(byte[] dest,  byte[] src,  int srcLen,  int flag)
		{
			var len = srcLen;

			if (dest == null || src == null)
			{
				return len;
			}
			int a;
			int d;
			var total = len;
			var st = new DSUtf8T();
			for (a = 0, d = 0; a < total; a++)
			{
				var s = 0;
				var l = 0;
				switch (src[a])
				{
					case 0xC2:
						if (a + 1 < total && src[a + 1] >= 0xA0 && src[a + 1] <= (0x3F | ((0x02) << 6)))
						{
							l++;
						}
						break;
					case 0xC3:
						if (a + 1 < total && (src[a + 1] == (0x17 | (0x02 << 6)) || src[a + 1] == (0x37 | (0x02 << 6))))
						{
							l++;
						}
						break;
					case 0xE2:
						if (a + 2 < total && ((src[a + 1] == (0x00 | (0x02 << 6))) && (src[a + 2] >= (0x00 | (0x02 << 6)) && (src[a + 2] <= (0x3F | (0x02 << 6)))) || ((src[a + 1] == (0x01 | (0x02 << 6))) && src[a + 2] >= (0x00 | (0x02 << 6)) && src[a + 2] <= (0x2F | (0x02 << 6)))))
							l += 2;
						break;
					case 0xE3:
						if (a + 2 < total && (src[a + 1] == (0x00 | (0x02 << 6))) && (src[a + 2] >= (0x00 | (0x02 << 6))) && (src[a + 2] <= (0x3F | (0x02 << 6))))
							l += 2;
						break;
					case 0xEF:
						if (a + 2 < total)
						{
							switch (src[a + 1])
							{
								case (0x3C | (0x02 << 6)):
									if (src[a + 2] >= (0x01 | (0x02 << 6)) && src[a + 2] <= (0x3F | (0x02 << 6)))
										s++;
									break;
								case (0x3D | (0x02 << 6)):
									if (src[a + 2] >= (0x00 | (0x02 << 6)) && src[a + 2] <= (0x1E | (0x02 << 6)))
										s++;
									break;
								case (0x39 | (0x02 << 6)):
									if (src[a + 2] >= (0x10 | (0x02 << 6)) && src[a + 2] <= (0x2F | (0x02 << 6)))
										l += 2;
									break;
							}
						}
						break;
				}
				
				// A full-width character is decoded first, and if its half-width form is
				// punctuation it is skipped as a three-byte mark.
				if (s == 1)
				{
					st.Sbc[0] = src[a];
					st.Sbc[1] = src[a + 1];
					st.Sbc[2] = src[a + 2];
					dbc_sbc_exchange(st, 1);

					if (IS_ASCII_PUNC_OR_SYMBOL(st.Dbc))
					{
						l = 2;
					}
				}

				if (l >= 1)
				{
					a += l;
					len -= l + 1;
					
				}
				//字母大小写转化
				else
				{
					if (s == 1)
					{
						if (flag == 0)
							dest[d] = Xlatcase[st.Dbc];
						else
							dest[d] = st.Dbc;

						a += 2;
						len -= 2;
						d++;
					}
					else if (IS_ASCII_PUNC_OR_SYMBOL(src[a]))
					{
						len--;
					}
					else
					{
						if (flag == 0)
							dest[d] = Xlatcase[src[a]];
						else
							dest[d] = src[a];

						d++;
					}

				}
			}

			return len;

		}

		/// <summary>
		/// Gives AcsmPatternReplace a byte-aligned map: a multi-byte punctuation mark becomes two
		/// or three '+', an ASCII punctuation byte one '+', a full-width letter or digit its
		/// upper-case form plus two '-', and any other byte passes through Xlatcase. Byte i of dest
		/// always stands for byte i of src, so dest needs len bytes.
		/// </summary>
		public static void StringReplace(byte[] dest, byte[] src, int len)
		{
			int i, j;
			var st = new DSUtf8T();
			for (i = 0, j = 0; i < len; i++)
			{
				var s = 0;
				var l = 0;
				switch (src[i])
				{
					case 0xC2:
						if (i + 1 < len && src[i + 1] >= 0xA0 && src[i + 1] <= (0x3F | ((0x02) << 6)))
						{
							l = 1;
						}
						break;
					case 0xC3:
						if (i + 1 < len && (src[i + 1] == (0x17 | (0x02 << 6)) || src[i + 1] == (0x37 | (0x02 << 6))))
						{
							l = 1;
						}
						break;
					case 0xE2:
						if (i + 2 < len && ((src[i + 1] == (0x00 | (0x02 << 6))) && (src[i + 2] >= (0x00 | (0x02 << 6)) && (src[i + 2] <= (0x3F | (0x02 << 6)))) || ((src[i + 1] == (0x01 | (0x02 << 6))) && src[i + 2] >= (0x00 | (0x02 << 6)) && src[i + 2] <= (0x2F | (0x02 << 6)))))
							l = 2;
						break;
					case 0xE3:
						if (i + 2 < len && (src[i + 1] == (0x00 | (0x02 << 6))) && (src[i + 2] >= (0x00 | (0x02 << 6))) && (src[i + 2] <= (0x3F | (0x02 << 6))))
							l = 2;
						break;
					case 0xEF:
						if (i + 2 < len)
						{
							switch (src[i + 1])
							{
								case (0x3C | (0x02 << 6)):
									if (src[i + 2] >= (0x01 | (0x02 << 6)) && src[i + 2] <= (0x3F | (0x02 << 6)))
										s = 1;
									break;
								case (0x3D | (0x02 << 6)):
									if (src[i + 2] >= (0x00 | (0x02 << 6)) && src[i + 2] <= (0x1E | (0x02 << 6)))
										s = 1;
									break;
								case (0x39 | (0x02 << 6)):
									if (src[i + 2] >= (0x10 | (0x02 << 6)) && src[i + 2] <= (0x2F | (0x02 << 6)))
										l = 2;
									break;
							}
						}
						break;
				}
				
				if (s == 1)
				{
					st.Sbc[0] = src[i];
					st.Sbc[1] = src[i + 1];
					st.Sbc[2] = src[i + 2];
					dbc_sbc_exchange(st, 1);

					if (IS_ASCII_PUNC_OR_SYMBOL(st.Dbc))
					{
						l = 2;
					}
				}
				if (l == 1)
				{
					dest[j] = dest[j + 1] = (byte)'+';
					j += 2;
					i += l;
				}
				else if (l == 2)
				{
					dest[j] = dest[j + 1] = dest[j + 2] = (byte)'+';
					j += 3;
					i += l;
				}
				else
				{
					if (s == 1)
					{
						dest[j] = Xlatcase[st.Dbc];
						dest[j + 1] = dest[j + 2] = (byte)'-';
						i += 2;
						j += 3;
					}
					else if (IS_ASCII_PUNC_OR_SYMBOL(src[i]))
					{
						dest[j] = (byte)'+';
						j++;
					}
					else
					{
						dest[j] = Xlatcase[src[i]];
						j++;
					}
				}
			}

		}

		//半角转全角
		//flag = 0; 半角到全角，flag = 1；全角到半角
		public static int dbc_sbc_exchange( DSUtf8T p, int flag)
		{
			ushort dest;
			// Encodes Dbc as UTF-8: 'A' gives 0x41 + 0xFEE0 = 0xFF21, split into 0xF, 0x3C and
			// 0x21 and written as EF BC A1; bytes other than space and 33..126 return -1.
			if (flag == 0)
			{
				//半角转全角
				if (p.Dbc == UnicodeDbcSp)
					dest = UnicodeSbcSp;
				else if (p.Dbc >= UnicodeDbcStart && p.Dbc <= UnicodeDbcEnd)
					dest = (ushort)(p.Dbc + SubSbcDbc);
				else
					return (-1);
				byte cc3 = (byte)((dest >> 12) & 0x0F);
				byte cc2 = (byte)((dest >> 06) & 0x3F);
				byte cc1 = (byte)((dest >> 00) & 0x3F);

				p.Sbc[0] = (byte)(Utf83T | cc3);
				p.Sbc[1] = (byte)(Utf82T | cc2);
				p.Sbc[2] = (byte)(Utf81T | cc1);

				return 0;
			}
			// Decodes Sbc and subtracts 0xFEE0, e.g. EF BC A2 gives 0xFF22 and Dbc 'B'; 0x3000
			// maps to space. The result is cut to one byte, and both callers here pass only
			// range-checked sequences.
			if (flag == 1)
			{
				//全角转半角

				byte cc = (byte)(p.Sbc[0] & 0x0F);
				dest = (ushort)(cc << 12);
				cc = (byte)(p.Sbc[1] & 0x3F);
				dest = (ushort)(dest | (cc << 6));
				cc = (byte)(p.Sbc[2] & 0x3F);
				dest |= cc;

				if (dest != UnicodeSbcSp)
					p.Dbc = (byte)(dest - SubSbcDbc);
				else
					p.Dbc = UnicodeDbcSp;
				return 0;
			}
			return (-1);
		}

		//初始化匹配时转换成大写对照表
		public static void InitXlatcase()
		{
			// Maps 'a'..'z' to upper case and every other byte, including all bytes of 128 and up,
			// to itself.
			for (int i = 0; i < 256; i++)
			{
				if (i >= 'a' && i <= 'z')
				{
					Xlatcase[i] = (byte)char.ToUpper((char)i);
				}
				else
				{
					Xlatcase[i] = (byte)i;
				}
			}
		}
	}

	/// <summary>
	/// GetAsync and RestGetAsync report through a callback, while Request and Post block and return
	/// the body.
	/// </summary>
	public class HTTP
	{
		public class Response
		{
			public HttpStatusCode Status { get; set; }
			public byte[] Bytes { get; set; }
			public string Text { get; set; }
		}

		public class RestResponse
		{
			public HttpStatusCode Status { get; set; }
			public JSONObject Data { get; set; }
		}

		public const int DefaultTimeout = 25000;// 25s

		public static void LogError(string log)
		{
			Log.GetLogger().ErrorFormat(log);
		}
		/// <summary>
		/// Routes the callback through the Util.SafeInvoke hook when set, otherwise calls it on the
		/// current thread.
		/// </summary>
		private static void SafeResponseInvoke(Action<Response> action, Response res)
		{
			if (Util.SafeInvoke != null)
			{
				Util.SafeInvoke(() => action(res));
			}
			else
			{
				action(res);
			}
		}
		/// <summary>
		/// The body, when given, is written synchronously before the response is awaited. On
		/// success action gets the status, bytes and UTF-8 text; otherwise Status stays BadGateway
		/// with null Bytes and Text.
		/// </summary>
		public static void GetAsync(Action<Response> action, string url, byte[] content, string method = "GET", Action<HttpWebRequest> requestMdifier = null)
		{
			var res = new Response { Status = HttpStatusCode.BadGateway, Bytes = null, Text = null };
			HttpWebResponse response;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = method;
				request.Timeout = DefaultTimeout;
				if (requestMdifier != null)
				{
					requestMdifier(request);
				}
				if (content != null)
				{
					request.ContentLength = content.Length;
					using (var stream = request.GetRequestStream())
					{
						stream.Write(content, 0, content.Length);
					}
				}
				request.BeginGetResponse(result =>
				{
					try
					{
						response = (HttpWebResponse)request.EndGetResponse(result);
					}
					catch (WebException e)
					{
						LogError(string.Format("GetAsync  url:{0} WebException:{1}", url ,e.Message));
						// For an HTTP error status the WebException carries the server's response,
						// so that status and body are still read and passed on; it is null for
						// failures such as refused connections.
						response = (HttpWebResponse)e.Response;
					}
					catch (Exception e)
					{
						LogError(string.Format("GetAsync  url:{0} Exception:{1}", url, e.Message));
						SafeResponseInvoke(action, res);
						request.Abort();
						return;
					}

					if (response == null)
					{
						SafeResponseInvoke(action, res);
						request.Abort();
						return;
					}
					// A body that fails to arrive leaves the failure response.
					try
					{
						using (var stream = response.GetResponseStream())
						{
							res.Bytes = Util.ReadBytes(stream);
							res.Text = Encoding.UTF8.GetString(res.Bytes);
							res.Status = response.StatusCode;
						}
					}
					catch (Exception e)
					{
						LogError(string.Format("GetAsync  url:{0} Exception:{1}", url, e.Message));
					}
					SafeResponseInvoke(action, res);
					response.Close();
					request.Abort();
				}, null);
			}
			catch (Exception e)
			{
				// Failures before sending, such as a bad URL or a failed body write, invoke action
				// directly on the calling thread.
				LogError(string.Format("GetAsync  url:{0} Exception:{1}", url, e.Message));
				action(res);
			}
		}

		/// <summary>
		/// Queries are joined after '?' via Util.FormatHttpQueries and content is sent as UTF-8
		/// JSON. Any received text is parsed as a JSONObject whatever the status; Data is null only
		/// when no body was read.
		/// </summary>
		public static void RestGetAsync(Action<RestResponse> action, string url, IDictionary<string, object> queries = null, string content = null,
		  string method = "GET")
		{
			if (queries != null)
			{
				url = url + "?" + Util.FormatHttpQueries(queries);
			}
			byte[] bytes = content != null ? Encoding.UTF8.GetBytes(content) : null;

			HTTP.GetAsync(response =>
			{
				var res = new RestResponse();
				res.Status = response.Status;
				res.Data = response.Text != null ? new JSONObject(response.Text) : null;
				action(res);
			}, url, bytes, method, request =>
			{
				request.ContentType = "application/json";
				request.Accept = "application/json;q=0.9,*/*;q=0.8";
			});
		}

		/// <summary>
		/// Returns the body on 200, or null with the error code for any other status that
		/// GetResponse returns without throwing; exceptions from GetResponse, such as WebException
		/// for error statuses, reach the caller.
		/// </summary>
		public static string Request(string url, out string error, WebHeaderCollection headers = null)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			if (headers != null)
			{
				httpWebRequest.Headers = headers;
			}
			var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			if (httpWebResponse.StatusCode != HttpStatusCode.OK)
			{
				httpWebRequest.Abort();
				httpWebResponse.Close();
				error = "E_ORDER_MARKET_CHANNEL_DOWN";
				return null;
			}

			string retString;
			using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
			{
				retString = streamReader.ReadToEnd();
			}
			error = null;
			httpWebRequest.Abort();
			httpWebResponse.Close();
			return retString;
		}
		/// <summary>
		/// Blocking POST of content as UTF-8; a 200 reply is parsed as a JSONObject, any other
		/// status returns null with the same error code as Request.
		/// </summary>
		public static JSONObject Post(string url, string content, out string error, string contentType = "application/json", int timeOutSeconds = 10)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = contentType;
			StringUtils.WriteUtf8String(httpWebRequest.GetRequestStream(), content);
			httpWebRequest.Timeout = timeOutSeconds * 1000;
			var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			if (httpWebResponse.StatusCode != HttpStatusCode.OK)
			{
				error = "E_ORDER_MARKET_CHANNEL_DOWN";
				httpWebRequest.Abort();
				httpWebResponse.Close();
				return null;
			}
			string retString;
			using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
			{
				retString = streamReader.ReadToEnd();
			}
			error = null;
			httpWebRequest.Abort();
			httpWebResponse.Close();
			return new JSONObject(retString);
		}
	}

	/// <summary>
	/// GetLogger invokes CreateLogger, so an Initialize overload must run first.
	/// </summary>
	public class Log
	{
		public delegate ILog CreateLoggerFunc(string name);
		public static CreateLoggerFunc CreateLogger;

		public const string DefaultLoggerName = "DEF ";

		private static readonly Dictionary<string, ILog> _loggers = new Dictionary<string, ILog>();

		/// <summary>
		/// Sets the log4net global property serverName for config layouts, then loads the XML
		/// config and watches the file so edits apply while running.
		/// </summary>
		public static void Initialize(string server, string configFile)
		{
			GlobalContext.Properties["serverName"] = server;
			XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
			CreateLogger = DefaultCreateLogger;
		}

		public static void Initialize(CreateLoggerFunc create)
		{
			CreateLogger = create;
		}

		private static ILog DefaultCreateLogger(string name)
		{
			return LogManager.GetLogger(name);
		}

		/// <summary>
		/// Each name's logger is created once and never removed, so changing CreateLogger later
		/// affects only names not yet requested.
		/// </summary>
		public static ILog GetLogger(string name = DefaultLoggerName)
		{
			lock (_loggers)
			{
				ILog logger;
				if (_loggers.TryGetValue(name, out logger)) return logger;
				return _loggers[name] = CreateLogger(name);
			}

		}
	}

	public class PingTool
	{
		public delegate void PingCompletedCallBack(Dictionary<string, long> pingDict);

		private const int PintTimeOutValue = -1;

		private readonly PingCompletedCallBack _onPingCompleted;
		private readonly HashSet<string> _addressList;
		private readonly Dictionary<string, long> _pingDict;

		/// <summary>
		/// timeout is in milliseconds, as Ping.SendAsync takes it. An empty set calls back at once
		/// on the constructor's thread; otherwise each address gets its own Ping with the address
		/// as user state. addressList is kept by reference and its Count is read on each
		/// completion, so it must stay unchanged while pings are pending.
		/// </summary>
		public PingTool(HashSet<string> addressList, int timeout, PingCompletedCallBack callBack)
		{
			_addressList = addressList;
			_onPingCompleted = callBack;
			_pingDict = new Dictionary<string, long>();
			if (addressList.Count == 0)
				callBack(_pingDict);
			else
			{
				foreach (var address in addressList)
				{
					var pingRequest = new System.Net.NetworkInformation.Ping();
					pingRequest.PingCompleted += PingCompletedCallback;
					pingRequest.SendAsync(address, timeout, address);
				}
			}
		}

		/// <summary>
		/// Handlers can run concurrently; the lock keeps the dictionary and the count check
		/// consistent, so the callback runs once, inside the lock. Success stores RoundtripTime in
		/// milliseconds; a failed status or missing reply stores -1.
		/// </summary>
		private void PingCompletedCallback(object sender, System.Net.NetworkInformation.PingCompletedEventArgs e)
		{
			lock (_pingDict)
			{
				((System.Net.NetworkInformation.Ping)sender).Dispose();
				var address = (string)e.UserState;
				_pingDict.Add(address, e.Reply != null && e.Reply.Status == System.Net.NetworkInformation.IPStatus.Success ? e.Reply.RoundtripTime : PintTimeOutValue);
				if (_pingDict.Count == _addressList.Count)
				{
					_onPingCompleted(_pingDict);
				}
			}
		}
	}
}
