/*
 * Holds one driver's details in init-only properties and derives display values from them. From
 * the date it derives an age in days, an age label and a status level of 0, 1 or 2. From the
 * manufacturer and name it derives a link by substring matching. Every derived property is
 * recomputed on each read.
 */
using System;

namespace LanriVio.Core.Tools;

public sealed class DriverInfo
{
    /// <summary>
    /// Manufacturer and Version fall back to a fixed text when the initializer leaves them out.
    /// UpdateUrl relies on Manufacturer not being null.
    /// </summary>
    private readonly string manufacturer = c.lj.dei();

    private readonly string version = c.lj.dei();

    private readonly string name;

    private readonly string category;

    private readonly string icon;

    private readonly DateTime? date;

    private readonly bool isGeneric;

    public required string Name
    {
        get
        {
            return name;
        }
        init
        {
            name = value;
        }
    }

    public required string Category
    {
        get
        {
            return category;
        }
        init
        {
            category = value;
        }
    }

    public required string Icon
    {
        get
        {
            return icon;
        }
        init
        {
            icon = value;
        }
    }

    public string Manufacturer
    {
        get
        {
            return manufacturer;
        }
        init
        {
            manufacturer = value;
        }
    }

    public string Version
    {
        get
        {
            return version;
        }
        init
        {
            version = value;
        }
    }

    public DateTime? Date
    {
        get
        {
            return date;
        }
        init
        {
            date = value;
        }
    }

    public bool IsGeneric
    {
        get
        {
            return isGeneric;
        }
        init
        {
            isGeneric = value;
        }
    }

    public int AgeDays
    {
        get
        {
            if (!Date.HasValue)
            {
                return 0;
            }
            // Whole days between the date and the local current time, truncated. A date in the
            // future gives zero or a negative count.
            return (int)(DateTime.Now - Date.Value).TotalDays;
        }
    }

    public string DateText
    {
        get
        {
            return Date?.ToString(c.lj.eci()) ?? c.lj.diy();
        }
    }

    public string AgeText
    {
        get
        {
            if (!Date.HasValue)
            {
                return c.lj.ecj();
            }
            int ageDays = AgeDays;
            // Under 31 days the count shows as at least 1, so a date from today reads as 1.
            if (ageDays < 31)
            {
                return $"{Math.Max(1, ageDays)}{c.lj.eck()}";
            }
            if (ageDays < 365)
            {
                // Months are days divided by 30 with integer division, so 200 days gives 6.
                return $"{ageDays / 30}{c.lj.ecl()}";
            }
            // From 365 days the age is in years. 800 days gives about 2.19, which is formatted,
            // while anything under two years (365–729 days) gets a fixed label.
            double years = ageDays / 365.0;
            if (years >= 2.0)
            {
                return $"{years.ToString(c.lj.dkt())}{c.lj.ecm()}";
            }
            return c.lj.ecn();
        }
    }

    /// <summary>
    /// Level 2 means older than 730 days and level 1 means 181–730 days; 400 days gives 1. Generic
    /// or undated drivers are always 0.
    /// </summary>
    public int Status
    {
        get
        {
            if (!IsGeneric && Date.HasValue)
            {
                if (AgeDays > 730)
                {
                    return 2;
                }
                if (AgeDays > 180)
                {
                    return 1;
                }
            }
            return 0;
        }
    }

    public string StatusText
    {
        get
        {
            // Generic drivers are checked first, so their label never reflects age.
            if (IsGeneric)
            {
                return c.lj.eco();
            }
            return Status switch
            {
                2 => c.lj.ecp(),
                1 => c.lj.ecq(),
                _ => c.lj.ecr(),
            };
        }
    }

    public string? UpdateUrl
    {
        get
        {
            // Manufacturer and name are lowercased and joined, and the tests below run in order.
            // The first substring found decides the link, and null means none matched.
            string text = Manufacturer.ToLowerInvariant() + c.lj.dks() + Name.ToLowerInvariant();
            if (text.Contains(c.lj.ecs()))
            {
                return c.lj.ect();
            }
            if (text.Contains(c.lj.ecu()) || text.Contains(c.lj.ecv()) || text.Contains(c.lj.ecw()))
            {
                return c.lj.ecx();
            }
            if (text.Contains(c.lj.ecy()))
            {
                return c.lj.ecz();
            }
            if (text.Contains(c.lj.eda()))
            {
                return c.lj.edb();
            }
            if (text.Contains(c.lj.edc()))
            {
                return c.lj.edd();
            }
            return null;
        }
    }

    /// <summary>
    /// Runs the full UpdateUrl matching on every read.
    /// </summary>
    public bool HasUpdateUrl => UpdateUrl != null;
}
