using System.Diagnostics;
using System.Threading;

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
                string ids = Xdotool("search --name \"^" + title + "$\"");
                if (ids.Length > 0)
                    return ids.Split('\n')[0];
                Thread.Sleep(300);
            }
            return null;
        }

        public static Thread Answer(string title, params string[] input)
        {
            Thread t = new Thread(() =>
            {
                string id = WaitWindow(title);
                if (id == null)
                    return;
                Thread.Sleep(700);
                Xdotool("windowfocus --sync " + id);
                foreach (string text in input)
                {
                    bool key = text == "Return" || text == "Tab" || text == "Escape" || text.Contains("+") || text == "BackSpace";
                    Xdotool((key ? "key --window " : "type --window ") + id + " \"" + text + "\"");
                    Thread.Sleep(200);
                }
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }
    }
}
