using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// Answers a window of the display through xdotool: waits for the window with that title,
    /// then types each text, or presses it when it names a key (Return, Tab, Escape...); the window
    /// must then close.
    /// </summary>
    static class Dialogs
    {
        static string Xdotool(string args)
        {
            ProcessStartInfo si = new ProcessStartInfo("xdotool", args);
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            Process p = Process.Start(si);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        static string Find(string title, bool visible)
        {
            // xdotool's patterns do not match accented letters: any run of them matches them.
            string ids = Xdotool("search " + (visible ? "--onlyvisible " : "") + "--name \"^" + System.Text.RegularExpressions.Regex.Replace(title, "[^ -~]+", ".*") + "$\"");
            return ids.Length > 0 ? ids.Split('\n')[0] : null;
        }

        /// <summary>
        /// Waits until a window of that title is there (present) or gone; false after the timeout.
        /// </summary>
        static bool Wait(string title, bool present, bool visible, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if ((Find(title, visible) != null) == present)
                    return true;
                Thread.Sleep(300);
            }
            return false;
        }

        /// <summary>
        /// The task's result is false when the window did not come, or did not close.
        /// </summary>
        public static Task<bool> Answer(string title, params string[] input)
        {
            return Task.Run(() =>
            {
                if (!Wait(title, true, false, 60000))
                    return false;
                // The window is made before it is shown: the keys go to it once it is mapped.
                Wait(title, true, true, 5000);
                Thread.Sleep(500);
                Xdotool("windowfocus --sync " + Find(title, false));
                foreach (string text in input)
                {
                    bool key = text.Length > 1 && System.Text.RegularExpressions.Regex.IsMatch(text, "^(Return|Tab|Escape|Down|Up|Home|End|space|BackSpace)$");
                    Xdotool((key ? "key " : "type ") + "\"" + text + "\"");
                    Thread.Sleep(200);
                }
                return Wait(title, false, true, 10000);
            });
        }

        /// <summary>
        /// Pumps the calling thread's messages until the answer ends, so that a dialog this thread
        /// showed can finish closing; returns the answer's result.
        /// </summary>
        public static bool AnsweredWhilePumping(Task<bool> answer)
        {
            while (!answer.IsCompleted)
                System.Windows.Forms.Application.DoEvents();
            return answer.Result;
        }
    }
}
