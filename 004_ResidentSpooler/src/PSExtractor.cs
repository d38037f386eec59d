using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Go2PDFCommon;

namespace ResidentSpooler
{
    /// <summary>
    /// The text of a PostScript document with its positions, extracted by Ghostscript's txtwrite
    /// device. Positions are in PostScript points, y measured up from the bottom of the page;
    /// pages count from 1.
    /// </summary>
    public class PSExtractor
    {
        /// <summary>
        /// The area from (xPosition, yPosition) up to (xPosition + width, yPosition + height).
        /// </summary>
        public class BoundingBox
        {
            public int page;
            public double xPosition;
            public double yPosition;
            public double width;
            public double height;

            public BoundingBox(int page, double x, double y, double width, double height)
            {
                this.page = page;
                this.xPosition = x;
                this.yPosition = y;
                this.width = width;
                this.height = height;
            }
        }

        /// <summary>
        /// Returned when nothing is found.
        /// </summary>
        public static readonly BoundingBox EmptyBox = new BoundingBox(0, 0, 0, 0, 0);

        /// <summary>
        /// One text run: its text, and its box from the baseline up by the font size.
        /// </summary>
        private class TextRun
        {
            public string text;
            public BoundingBox box;
        }

        private List<List<TextRun>> m_pages = new List<List<TextRun>>();

        public double PageSizeX { get; private set; }
        public double PageSizeY { get; private set; }
        public double HeightHeader { get; set; }
        public double HeightFooter { get; set; }

        public int NbPages
        {
            get { return m_pages.Count; }
        }

        public PSExtractor(string psFilePath)
        {
            PageSizeX = 595;
            PageSizeY = 842;
            ReadPageSize(psFilePath);

            string textFile = Path.GetTempFileName();
            try
            {
                string[] args = {
                    "gs", "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=txtwrite", "-dTextFormat=0",
                    "-dFIXEDMEDIA", "-dDEVICEWIDTHPOINTS=" + PageSizeX.ToString(CultureInfo.InvariantCulture),
                    "-dDEVICEHEIGHTPOINTS=" + PageSizeY.ToString(CultureInfo.InvariantCulture),
                    "-sOutputFile=" + textFile, psFilePath };
                GsApi.CallGS(args);
                ReadText(File.ReadAllText(textFile, Encoding.UTF8));
            }
            finally
            {
                File.Delete(textFile);
            }
        }

        /// <summary>
        /// The page size comes from the first %%BoundingBox or %%DocumentMedia comment of the header.
        /// </summary>
        private void ReadPageSize(string psFilePath)
        {
            using (StreamReader sr = new StreamReader(psFilePath, Encoding.Default))
            {
                string line;
                while ((line = sr.ReadLine()) != null && !line.StartsWith("%%EndComments"))
                {
                    string[] values = null;
                    if (line.StartsWith("%%BoundingBox:"))
                    {
                        values = line.Substring("%%BoundingBox:".Length).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length >= 4)
                            values = new string[] { values[2], values[3] };
                    }
                    else if (line.StartsWith("%%DocumentMedia:"))
                    {
                        values = line.Substring("%%DocumentMedia:".Length).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length >= 3)
                            values = new string[] { values[1], values[2] };
                    }
                    double x, y;
                    if (values != null && values.Length == 2
                        && double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    {
                        PageSizeX = x;
                        PageSizeY = y;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the txtwrite output: one span a text run, its bbox in points with y from the top.
        /// </summary>
        private void ReadText(string text)
        {
            Regex span = new Regex("<span bbox=\"([-0-9.]+) ([-0-9.]+) ([-0-9.]+) ([-0-9.]+)\"[^>]*size=\"([0-9.]+)\">(.*?)</span>", RegexOptions.Singleline);
            Regex character = new Regex("<char [^>]*c=\"([^\"]*)\"/>");
            foreach (string page in text.Split(new string[] { "<page>" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!page.Contains("</page>"))
                    continue;
                List<TextRun> runs = new List<TextRun>();
                foreach (Match m in span.Matches(page))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Match c in character.Matches(m.Groups[6].Value))
                        sb.Append(System.Net.WebUtility.HtmlDecode(c.Groups[1].Value));
                    double x0 = Number(m.Groups[1].Value), x1 = Number(m.Groups[3].Value);
                    double baseline = PageSizeY - Number(m.Groups[2].Value);
                    TextRun run = new TextRun();
                    run.text = sb.ToString();
                    run.box = new BoundingBox(m_pages.Count + 1, x0, baseline, x1 - x0, Number(m.Groups[5].Value));
                    runs.Add(run);
                }
                m_pages.Add(runs);
            }
        }

        private static double Number(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The runs of the box's page that start inside the box, as lines (runs on one baseline),
        /// top to bottom.
        /// </summary>
        private List<TextRun> LinesInBox(BoundingBox box)
        {
            List<TextRun> lines = new List<TextRun>();
            if (box.page < 1 || box.page > m_pages.Count)
                return lines;

            List<TextRun> runs = m_pages[box.page - 1].FindAll(r =>
                r.box.xPosition >= box.xPosition && r.box.xPosition <= box.xPosition + box.width
                && r.box.yPosition >= box.yPosition && r.box.yPosition <= box.yPosition + box.height);
            runs.Sort((a, b) => a.box.yPosition != b.box.yPosition ? b.box.yPosition.CompareTo(a.box.yPosition) : a.box.xPosition.CompareTo(b.box.xPosition));

            TextRun line = null;
            foreach (TextRun run in runs)
            {
                if (line != null && Math.Abs(line.box.yPosition - run.box.yPosition) < 0.5)
                {
                    double right = line.box.xPosition + line.box.width;
                    bool gap = run.box.xPosition - right > 1 && !line.text.EndsWith(" ") && !run.text.StartsWith(" ");
                    line.text += (gap ? " " : "") + run.text;
                    line.box.width = Math.Max(right, run.box.xPosition + run.box.width) - line.box.xPosition;
                    line.box.height = Math.Max(line.box.height, run.box.height);
                }
                else
                {
                    line = new TextRun();
                    line.text = run.text;
                    line.box = new BoundingBox(run.box.page, run.box.xPosition, run.box.yPosition, run.box.width, run.box.height);
                    lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>
        /// The lines of text inside the box, top to bottom.
        /// </summary>
        public string[] GetTextInBox(BoundingBox box)
        {
            return LinesInBox(box).ConvertAll(l => l.text.Trim()).ToArray();
        }

        /// <summary>
        /// The box of the first line inside the box that holds the text, else EmptyBox.
        /// </summary>
        public BoundingBox FindInBox(BoundingBox box, string text, StringComparison comparison)
        {
            foreach (TextRun line in LinesInBox(box))
            {
                if (line.text.IndexOf(text, comparison) >= 0)
                    return line.box;
            }
            return EmptyBox;
        }

        /// <summary>
        /// How many times the text stands in the lines inside the box.
        /// </summary>
        public int NbOccurrencesInBox(BoundingBox box, string text, StringComparison comparison)
        {
            int total = 0;
            foreach (TextRun line in LinesInBox(box))
            {
                int index = line.text.IndexOf(text, comparison);
                while (index >= 0)
                {
                    total++;
                    index = line.text.IndexOf(text, index + text.Length, comparison);
                }
            }
            return total;
        }
    }
}
