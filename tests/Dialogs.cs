using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// Answers a window of the display through xdotool: waits for the window with that title,
    /// then types each text, or presses it when it names a key (Return, Tab, Escape...).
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

        public static string WaitWindow(string title, int timeoutMs = 60000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // xdotool's patterns do not match accented letters: any run of them matches them.
                string ids = Xdotool("search --name \"^" + System.Text.RegularExpressions.Regex.Replace(title, "[^ -~]+", ".*") + "$\"");
                if (ids.Length > 0)
                    return ids.Split('\n')[0];
                Thread.Sleep(300);
            }
            return null;
        }

        /// <summary>
        /// The task's result is false when the window did not come.
        /// </summary>
        public static Task<bool> Answer(string title, params string[] input)
        {
            return Task.Run(() =>
            {
                string id = WaitWindow(title);
                if (id == null)
                    return false;
                Thread.Sleep(700);
                Xdotool("windowfocus --sync " + id);
                foreach (string text in input)
                {
                    bool key = text.Length > 1 && System.Text.RegularExpressions.Regex.IsMatch(text, "^(Return|Tab|Escape|Down|Up|Home|End|space|BackSpace)$");
                    Xdotool((key ? "key --window " : "type --window ") + id + " \"" + text + "\"");
                    Thread.Sleep(200);
                }
                return true;
            });
        }
    }
}
