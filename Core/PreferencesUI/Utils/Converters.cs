/*
 * Turns a byte count into a size string, dividing by 1024 per step and taking the unit
 * abbreviation from the resources; values from 1 to 1024 show as 1.
 */
using System;

namespace PreferencesUI.Utils
{
    public class Converters
    {
        public static string ByteSizeToDisplayString(double size)
        {
            if (size < 0)
            {
                return "";
            }
            string[] scale = new string[] { Properties.Resources.KilobyteAbr, Properties.Resources.MegabyteAbr, Properties.Resources.GigabyteAbr };
            int unit = 0;
            if (size > 0 && size <= 1024)
            {
                size = 1;
            }
            else
            {
                // The unit index is one less than the number of divisions: 5,000,000 divides twice
                // to 4.77 with index 1, and zero skips the loop with index 0.
                for (int i = 0; i < 3; i++)
                {
                    if (size > 1024)
                    {
                        size = size / 1024;
                        unit = i;
                    }
                }
                size = Math.Round(size, 2);
            }
            return String.Format(scale[unit] + "    ", size);
        }
    }
}
