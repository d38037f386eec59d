/*
 * Translates section-relative queries into per-page boxes for the owning PSExtractor, for a
 * section that runs from (pageStart, positionYStart) down to (pageEnd, positionYEnd). Y grows
 * upward, and each page's usable band lies between HeightFooter and PageSizeY - HeightHeader. A
 * region that crosses a page bottom therefore continues at the top of the band on the next page.
 */
using System;
using System.Collections.Specialized;

namespace ResidentSpooler
{
	public class PSSection
	{
		internal int pageStart;
		internal double positionYStart;
		internal int pageEnd;
		internal double positionYEnd;
		internal string name;
		internal PSExtractor _extractor;

		public PSExtractor Extractor
		{
			get
			{
				return _extractor;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public string[] GetTextInBox(PSExtractor.BoundingBox box)
		{
			double x = box.xPosition;
			// box.yPosition is measured downward from the section start to the box's bottom edge,
			// so y is that bottom edge on pageStart. If it sits above the footer, the whole box is
			// queried on pageStart.
			double y = this.positionYStart - box.yPosition;
			if (y > Extractor.HeightFooter)
			{
				PSExtractor.BoundingBox boxInSection = new PSExtractor.BoundingBox(pageStart, x, y, box.width, box.height);
				return _extractor.GetTextInBox(boxInSection);
			}
			else
			{
				StringCollection lines = new StringCollection();

				int current_page = pageStart;
				double current_stop = positionYStart - box.yPosition + box.height;
				// Skip whole pages while even the box's top edge lies below the footer, adding one
				// usable band height per page.
				while (current_stop < Extractor.HeightFooter)
				{
				    current_page++;
                    current_stop += Extractor.PageSizeY - Extractor.HeightFooter - Extractor.HeightHeader;
				}

                y = current_stop - box.height;
                PSExtractor.BoundingBox currentBox;

				// Example with PageSizeY 800 and header and footer 50: start 300, yPosition 280
				// and height 40 give a top of 60 and y of 20. pageStart yields the slice 50–60, y
				// becomes 720, and the next page yields 720–750.
				while (y < Extractor.HeightFooter)
				{
				    currentBox = new PSExtractor.BoundingBox(current_page, x, _extractor.HeightFooter, box.width, current_stop - _extractor.HeightFooter);
					lines.AddRange(_extractor.GetTextInBox(currentBox));
					y += Extractor.PageSizeY - Extractor.HeightFooter - Extractor.HeightHeader;
                    current_stop = Extractor.PageSizeY - Extractor.HeightHeader;
					current_page++;
				}				
				PSExtractor.BoundingBox b = new PSExtractor.BoundingBox(current_page, x, y, box.width, current_stop - y);
				lines.AddRange(_extractor.GetTextInBox(b));

				string[] results = new string[lines.Count];
				lines.CopyTo(results, 0);
				return results;
			}
		}

		public PSExtractor.BoundingBox FindInSection(string text, StringComparison comparison)
		{
			int current_page = pageStart;
			double current_stop = positionYStart;

			// The first page runs down from positionYStart, middle pages cover the full band, and
			// the last page stops at positionYEnd. The first match wins, and pageStart > pageEnd
			// returns EmptyBox.
			while (current_page <= pageEnd)
			{
				if (current_page == pageEnd)
				{
					return _extractor.FindInBox( new PSExtractor.BoundingBox(current_page, 0, positionYEnd, Extractor.PageSizeX, current_stop - positionYEnd), text, comparison);
				}
				else
				{
					PSExtractor.BoundingBox tmp =_extractor.FindInBox( new PSExtractor.BoundingBox(current_page, 0, _extractor.HeightFooter, Extractor.PageSizeX, current_stop - Extractor.HeightFooter), text, comparison);
					if (tmp != PSExtractor.EmptyBox) return tmp;

					current_stop = Extractor.PageSizeY - Extractor.HeightHeader;
				}
				current_page++;
			}
			return PSExtractor.EmptyBox;
		}

        public int NbOccurrences(string text, StringComparison comparison)
        {
        	int total = 0;

			int current_page = pageStart;
            double current_stop = positionYStart;

            while (current_page <= pageEnd)
            {
                // Uses the same page walk as FindInSection but sums the per-page counts; an empty
                // page range yields 0.
                if (current_page == pageEnd)
                {
                    return total + _extractor.NbOccurrencesInBox(new PSExtractor.BoundingBox(current_page, 0, positionYEnd, Extractor.PageSizeX, current_stop - positionYEnd), text, comparison);
                }
                else
                {
                	total += _extractor.NbOccurrencesInBox(new PSExtractor.BoundingBox(current_page, 0, _extractor.HeightFooter, Extractor.PageSizeX, current_stop - Extractor.HeightFooter), text, comparison);

                    current_stop = Extractor.PageSizeY - Extractor.HeightHeader;
                }
                current_page++;
            }

            return total;

        }
	}
}
