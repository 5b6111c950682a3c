/*
 * Builds chart titles: it maps a chart type keyword to a base title and picks the lowest free
 * number, so a new chart's title does not clash with the existing ones.
 */
using DataAcquisition.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Titling
{
    /// <summary>
    /// Implémentation du service de gestion des titres
    /// </summary>
    public class ChartTitleService : IChartTitleService
    {
        public string GenerateUniqueTitle(string baseTitle, IEnumerable<string> existingTitles)
        {
            // Collects the numbers already taken. The bare base title counts as 1, and "base N"
            // counts as N when N parses as an integer; comparisons are case-sensitive.
            var allTitles = new HashSet<int>();
            
            foreach (var title in existingTitles.Where(t => t != null))
            {
                if (title == baseTitle)
                {
                    allTitles.Add(1);
                }
                else if (title.StartsWith(baseTitle + " "))
                {
                    var numberPart = title.Substring(baseTitle.Length + 1);
                    if (int.TryParse(numberPart, out int index))
                    {
                        allTitles.Add(index);
                    }
                }
            }

            // Finds the smallest unused number from 1 up. With "Time Chart" and "Time Chart 3" the
            // set is {1, 3}, so the result is "Time Chart 2". With only "Time Chart 2" the set is
            // {2}, so the bare "Time Chart" is returned.
            int newIndex = 1;
            while (allTitles.Contains(newIndex))
            {
                newIndex++;
            }

            return newIndex == 1 ? baseTitle : $"{baseTitle} {newIndex}";
        }

        public string GetBaseTitle(string chartType)
        {
            // Matching ignores case; null or an unknown type gives the generic "Chart".
            switch (chartType?.ToLowerInvariant())
            {
                case "time":
                    return "Time Chart";
                case "timehistory":
                    return "Time History Chart";
                case "trend":
                    return "Trend Chart";
                case "trendtable":
                    return "Trend Table Chart";
                case "orbit":
                    return "Orbit Chart";
                case "fft":
                    return "FFT Chart";
                case "runnerunbalance":
                    return "Runner Unbalance Chart";
                case "tifwaveform":
                    return "TIF WaveForm Chart";
                case "powermeter":
                    return "Power Meter Chart";
                default:
                    return "Chart";
            }
        }
    }
}
