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
                Log.GetLogger().InfoFormat("command:{0} {1}", cmd.Exe, cmd.Args);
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
                    // pipe deadlock. A failed input action is logged, and stdin is still closed.
                    Task.Run(() =>
                    {
                        try
                        {
                            inputAction(process.StandardInput);
                        }
                        catch (Exception e)
                        {
                            Log.GetLogger().ErrorFormat("command:{0} input error:{1}", cmd.Exe, e.Message);
                        }
                        process.StandardInput.Close();
                    });
                }

                // Stderr is drained into a buffer on another task while stdout is read, so a process
                // that writes a lot to stderr does not stall.
                var error = new MemoryStream();
                var drain = Task.Run(() => process.StandardError.BaseStream.CopyTo(error));

                if (commands.Any())
                {
                    // The next process's input action copies this process's stdout; the recursion
                    // returns only after all later stages exit. The copy closes this stdout when it
                    // ends, so this process is not left writing to a stage that exited early.
                    ExeCommands(commands, outputAction, writer =>
                    {
                        using (var output = process.StandardOutput.BaseStream)
                            output.CopyTo(writer.BaseStream);
                    }, errorAction);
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

                // The error action reads the buffered stderr on this thread once stdout is consumed,
                // the last stage first.
                drain.GetAwaiter().GetResult();
                if (errorAction != null)
                {
                    error.Position = 0;
                    errorAction(new StreamReader(error, Encoding.UTF8));
                }

                process.WaitForExit();
            }
        }
    }
}
