using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Alvotia.EasySocket.Common
{
    /// <summary>
    /// Runs a chain of processes, piping each one's stdout into the next one's stdin.
    /// </summary>
    public class Command
    {
        public string Exe { get; set; }

        public string Args { get; set; }

        public delegate void StandardOutputAction(StreamReader reader);

        public delegate void StandardInputAction(StreamWriter writer);

        public delegate void StandardErrorAction(StreamReader reader);

        /// <summary>
        /// 使用管道执行多条命令
        /// </summary>
        public static void ExeCommands(IList<Command> commands, StandardOutputAction outputAction = null,
            StandardInputAction inputAction = null, StandardErrorAction errorAction = null)
        {
            // Consumes the caller's list: the first command is removed on each recursion, so the
            // list ends up empty.
            var cmd = commands.ElementAt(0);
            commands.RemoveAt(0);
            using (var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = cmd.Exe,
                    Arguments = cmd.Args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                }
            })
            {
                Log.GetLogger("DEF ").InfoFormat("command:{0} {1}", cmd.Exe, cmd.Args);
                process.Start();

                if (inputAction == null)
                {
                    // Closes stdin right away so a process that reads input sees end-of-file and
                    // does not block.
                    process.StandardInput.Close();
                }
                else
                {
                    // Feeds input on another task so this thread can drain stdout; this avoids a
                    // pipe deadlock.
                    Task.Run(() =>
                    {
                        inputAction(process.StandardInput);
                        process.StandardInput.Close();
                    });
                }

                if (commands.Any())
                {
                    // The next process's input action copies this process's stdout; the recursion
                    // returns only after all later stages exit.
                    ExeCommands(commands, outputAction,
                        writer => { process.StandardOutput.BaseStream.CopyTo(writer.BaseStream); }, errorAction);
                }
                else
                {
                    if (outputAction == null)
                    {
                        process.StandardOutput.Close();
                    }
                    else
                    {
                        outputAction(process.StandardOutput);
                    }
                }

                // Stderr is read only after stdout is fully consumed, so a process that writes a
                // lot to stderr can stall.
                if (errorAction != null)
                {
                    errorAction(process.StandardError);
                }

                process.WaitForExit();
            }
        }
    }
}
