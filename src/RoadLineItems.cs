/*
 * Reads a linetype definition file and returns one item for each header line, taking the name
 * between the leading asterisk and the first comma. A missing file gives an empty list after a
 * message.
 */
using System.Collections.Generic;
using System.IO;

namespace CadDash
{
	public class RoadLineItems
	{
		public class RoadLineItem
		{
			public string Name { get; set; }

			public RoadLineItem(string name)
			{
				Name = name;
			}
		}

		public static List<RoadLineItem> GetRoadLineItems(string lineTypeFilePath)
		{
			List<RoadLineItem> list = new List<RoadLineItem>();
			if (!File.Exists(lineTypeFilePath))
			{
				Active.WriteMessage("\nLine type file not found:\n" + lineTypeFilePath);
				return list;
			}
			foreach (string text in File.ReadLines(lineTypeFilePath))
			{
				if (text.StartsWith("*"))
				{
					// Example: "*DASHED,x" gives "DASHED". A line with no comma, or with a comma
					// at index 1 as in "*,x", is skipped.
					int commaIndex = text.IndexOf(',');
					if (commaIndex > 1)
					{
						string name = text.Substring(1, commaIndex - 1).Trim();
						list.Add(new RoadLineItem(name));
					}
				}
			}
			return list;
		}
	}
}
