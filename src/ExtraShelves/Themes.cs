/*
 * Holds the catalogue of decoration pieces and the calendar rules that pick and lock themes. P
 * builds each catalogue entry and adds the theme's Title to its description; Find looks an entry
 * up by theme and Id. Resolve turns a chosen theme into the one to draw: Auto, or a seasonal theme
 * whose IsOpen window is shut, falls back to ByDate, which relies on EasterSunday and SpringStart.
 * PaletteOf and MotionOf map a theme to its frame colours and motion style. The Stage, X and Sign
 * constants fix where the Build files place pieces.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // The whole theme library is one flat catalogue. A theme is each piece tagged with the theme
    // it belongs to.
    static partial class Themes
    {
        // Where the pieces stand: the ledge top, and the ledge's depth along the shelf.
        const float Stage = 3.09f;
        /// <summary>
        /// The ledge depth at which most pieces stand. Smaller x is nearer the front: the sitting
        /// bots at −0.85 are on the front edge, and the garland and egg string hang at −0.98.
        /// </summary>
        const float X = -0.79f;
        /// <summary>
        /// The marquee's chasing frame runs in z from SignZ down to −1.55, and DotText takes SignY1
        /// as the y of the top row of dot letters.
        /// </summary>
        const float SignZ = 1.55f, SignY0 = 3.17f, SignY1 = 3.8f;

        /// <summary>
        /// Ids repeat across themes ("Lights", "Sign", "Bots"), so an entry is identified only by
        /// its theme and Id together. The Build files pass these same pairs to look.On, so renaming
        /// an Id here means renaming it there too.
        /// </summary>
        internal static readonly List<Piece> Catalog = new List<Piece>
        {
            // Classic — everything the shelf started with
            P(ShelfTheme.Classic, "Tags", "Price Tags", "Little price tags along the boards."),
            P(ShelfTheme.Classic, "Neon", "Neon Sign", "EXTRA SHOP in neon tubes on the header."),
            P(ShelfTheme.Classic, "Marquee", "Las Vegas Lights", "Bulbs that run round the sign, and two yellow rings that spin round a neon sign (stars, or a dollar and a lightning bolt on the 2nd shelf)."),
            P(ShelfTheme.Classic, "Trim", "Neon Trim", "Thin neon tubes along the front edges."),
            P(ShelfTheme.Classic, "Bots", "Little Robots", "Little robots in team colours on the ledge, waving and chatting."),
            P(ShelfTheme.Classic, "Gumball", "Gumball Machine", "A gumball machine full of gumballs (a cash register on the 2nd shelf)."),
            P(ShelfTheme.Classic, "Plant", "Potted Plant", "A tall plant in a pot (a gold trophy and gold bars on the 2nd shelf)."),

            // Christmas
            P(ShelfTheme.Christmas, "Garland", "Garland", "A green garland along the ledge with coloured bulbs in it (they do not light up or blink)."),
            P(ShelfTheme.Christmas, "Lights", "LED Lights", "Coloured bulbs in a frame round the header: along the top and down both sides (they do not light up or blink)."),
            P(ShelfTheme.Christmas, "Tree", "Tree", "A Christmas tree with baubles, a gold star and lights slowly running up it (a gingerbread house on the 2nd shelf)."),
            P(ShelfTheme.Christmas, "Sign", "Merry Christmas", "MERRY CHRISTMAS in little lights, with a glimmer passing over it from left to right."),
            P(ShelfTheme.Christmas, "Snowman", "Snowmen", "Two snowmen with hat, scarf and carrot nose (two nutcrackers on the 2nd shelf)."),
            P(ShelfTheme.Christmas, "Gifts", "Gifts", "Wrapped presents with ribbons and bows."),
            P(ShelfTheme.Christmas, "Snow", "Snow", "Snow on top of the shelf and on the ledge."),
            P(ShelfTheme.Christmas, "Canes", "Candy Canes", "Red and white striped corner posts with a hook."),
            P(ShelfTheme.Christmas, "Globes", "Snow Globes", "Glass snow globes on the ledge, the snow inside keeps swirling."),
            P(ShelfTheme.Christmas, "Snowfall", "Snowfall", "Soft snow falls from the lamps in every compartment of the shelf."),

            // Halloween
            P(ShelfTheme.Halloween, "Pumpkins", "Pumpkins", "Carved pumpkins with flickering candle light inside; the big ones wear a witch hat (a pumpkin pile on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Ghost", "Ghost", "A little ghost that floats up and down (a bubbling cauldron on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Lights", "Spooky Lights", "Orange, purple and green bulbs in a frame round the header: along the top, down both sides and along the ledge (they do not light up or blink)."),
            P(ShelfTheme.Halloween, "Sign", "Happy Halloween", "HAPPY HALLOWEEN in little lights, with a glimmer passing over it from left to right."),
            P(ShelfTheme.Halloween, "Bats", "Bats", "Bats hanging under the ledge."),
            P(ShelfTheme.Halloween, "Webs", "Cobwebs", "Cobwebs in the top corners."),
            P(ShelfTheme.Halloween, "Candles", "Candles", "Candles that flicker, with sparks drifting up."),
            P(ShelfTheme.Halloween, "Friends", "Friendly Ghosts", "Two more little ghosts with a smile, floating along (two black cats on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Candy", "Candy Buckets", "Pumpkin buckets full of sweets."),
            P(ShelfTheme.Halloween, "Grave", "Gravestone And Skull", "A little gravestone and a skull with glowing green eyes (two gravestones on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Mask", "Spooky Mask", "A white mask hanging on a nail at the side of the shelf."),

            // Spring
            P(ShelfTheme.Spring, "Flowers", "Flower Box", "Two planters with big flowers: sunflowers, daisies and tulips (tulips and daisies in other colours on the 2nd shelf)."),
            P(ShelfTheme.Spring, "Butterflies", "Butterflies", "Colourful butterflies that float gently up and down."),
            P(ShelfTheme.Spring, "Birdhouse", "Birdhouse", "A birdhouse on a post in the middle with a bird on the roof (a lotus pond with a frog on the 2nd shelf)."),
            P(ShelfTheme.Spring, "Birds", "Birds", "Little birds sitting on the planters and flying above the ledge; now and then they whistle music notes that float up and fade away."),
            P(ShelfTheme.Spring, "Bots", "Little Robots", "Little robots doing the gardening; a bird sits on one of their heads."),
            P(ShelfTheme.Spring, "Garden", "Garden Things", "Tall sunflowers in pots, a watering can and a beehive with bees (a pot of tulips on the 2nd shelf)."),
            P(ShelfTheme.Spring, "Sky", "Sun And Clouds", "A smiling sun with a ring of running lights, and little clouds floating above the ledge."),
            P(ShelfTheme.Spring, "Vines", "Vines", "Leaves and little flowers growing down the front posts."),

            // Easter
            P(ShelfTheme.Easter, "BigEggs", "Giant Eggs", "Big painted eggs with stripes, dots and zigzags (egg baskets on the 2nd shelf)."),
            P(ShelfTheme.Easter, "Nests", "Egg Nests", "Nests full of painted eggs."),
            P(ShelfTheme.Easter, "Bunny", "Bunny", "A big Easter bunny holding an egg (a jewelled egg on a gold stand on the 2nd shelf)."),
            P(ShelfTheme.Easter, "Sign", "Happy Easter", "HAPPY EASTER in little lights, with a glimmer passing over it from left to right."),
            P(ShelfTheme.Easter, "Balloons", "Egg Balloons", "Egg-shaped balloons that float gently up and down."),
            P(ShelfTheme.Easter, "Chicks", "Chicks", "Little yellow chicks."),
            P(ShelfTheme.Easter, "EggLine", "Egg Garland", "A string of painted eggs along the ledge."),
            P(ShelfTheme.Easter, "EggHunt", "Egg Hunt", "Painted eggs hidden at the foot of the shelf."),

            // New Year
            P(ShelfTheme.NewYear, "Year", "Year Sign", "The new year in gold numbers on the header."),
            P(ShelfTheme.NewYear, "Disco", "Mirror Balls", "Two sparkling mirror balls on gold stands (champagne glass towers on the 2nd shelf)."),
            P(ShelfTheme.NewYear, "Fireworks", "Fireworks", "Fireworks on the header that pop open, calmly, in changing colours."),
            P(ShelfTheme.NewYear, "Confetti", "Confetti", "Confetti on the shelf and the ledge."),
            P(ShelfTheme.NewYear, "Champagne", "Champagne", "Bottles and glasses at both ends (floating balloons on the 2nd shelf)."),
        };
    }
    static partial class Themes
    {
        // The catalogue's piece constructor.
        static Piece P(ShelfTheme t, string id, string label, string desc)
        {
            // The description ends with the theme's display title in brackets, for example "(New
            // Year theme.)".
            return new Piece
            {
                Theme = t,
                Id = id,
                Label = label,
                Description = desc + " (" + Title(t) + " theme.)",
            };
        }

        // The catalogue entry for a theme and piece id, or null.
        internal static Piece Find(ShelfTheme t, string id)
        {
            // A linear scan that returns the first entry whose theme and Id both match.
            foreach (var b in Catalog)
                if (b.Theme == t && b.Id == id) return b;
            // Also returned for a theme with no entries, such as Auto.
            return null;
        }

        /// <summary>
        /// The display name of a theme, used in catalogue descriptions and in the lock message.
        /// </summary>
        internal static string Title(ShelfTheme t)
        {
            // Enum names are one word; New Year gets its space back.
            if (t == ShelfTheme.NewYear) return "New Year";
            // Every other theme shows its enum name as it stands.
            return t.ToString();
        }

        /// <summary>
        /// Builds an opaque colour from its three channels, with alpha fixed at 1; every colour
        /// table in these files is built with it.
        /// </summary>
        static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        // --- chosen versus automatic -----------------------------------------------------------

        /// <summary>What to decorate with: the chosen theme, or — for Auto and for any theme whose
        /// season is over — the one that fits the date.</summary>
        internal static ShelfTheme Resolve(ShelfTheme chosen)
        {
            // Reads the clock once, so the open check and the date fallback use the same moment.
            var now = DateTime.Now;
            // Example: choosing Spring in July finds its window shut, so ByDate for July returns
            // Classic.
            if (chosen == ShelfTheme.Auto || !IsOpen(chosen, now, out _)) return ByDate(now);
            return chosen;
        }

        /// <summary>
        /// The theme that fits the date: New Year from 27 December to 6 January, Christmas for the
        /// rest of December, Halloween in October up to 2 November, Easter from a week before Easter
        /// Sunday to the Monday after, and Spring from the vernal equinox to 20 June.
        /// </summary>
        internal static ShelfTheme ByDate(DateTime d)
        {
            // The fixed windows only need month and day; Easter and spring compare the date
            // without its time, so the time of day never moves a boundary day.
            var date = d.Date;
            int m = d.Month, day = d.Day;
            // Checked before Christmas, so the last five days of December go to New Year, not
            // Christmas.
            if ((m == 12 && day >= 27) || (m == 1 && day <= 6)) return ShelfTheme.NewYear;
            if (m == 12) return ShelfTheme.Christmas;
            if (m == 10 || (m == 11 && day <= 2)) return ShelfTheme.Halloween;

            // Easter is a moving feast: a week before the Sunday until the Monday after it.
            var easter = EasterSunday(d.Year);
            // The window runs nine days, from the Sunday before Easter to the Monday after. It is
            // checked before spring, so Easter wins when the two overlap.
            if (date >= easter.AddDays(-7) && date <= easter.AddDays(1)) return ShelfTheme.Easter;

            // Spring runs from the vernal equinox to the solstice.
            if (date >= SpringStart(d.Year) && date <= new DateTime(d.Year, 6, 20)) return ShelfTheme.Spring;

            // Out of season takes the unthemed look.
            return ShelfTheme.Classic;
        }

        /// <summary>
        /// True when the season for a theme is on; otherwise <paramref name="opens"/> is the day it
        /// next opens. Themes without a season are always open.
        /// </summary>
        internal static bool IsOpen(ShelfTheme t, DateTime now, out DateTime opens)
        {
            // d is the day with its time stripped, so it compares cleanly with the window dates.
            var d = now.Date;
            int y = d.Year;
            // When the theme is open, opens keeps today's date.
            opens = d;
            switch (t)
            {
                case ShelfTheme.NewYear:
                    var from = new DateTime(y, 12, 1);
                    var until = new DateTime(y, 1, 10);
                    // The window wraps the year end, so either condition is enough: from 1
                    // December, or up to 10 January.
                    if (d >= from || d <= until) return true;
                    // Any closed day falls between 11 January and 30 November, so the next opening
                    // is 1 December of the same year.
                    opens = from;
                    return false;
                case ShelfTheme.Spring:
                    var start = new DateTime(y, 2, 1);
                    var end = new DateTime(y, 6, 20);
                    if (d >= start && d <= end) return true;
                    // Before 1 February the season opens later this year; after 20 June it waits
                    // for next year's 1 February.
                    opens = d < start ? start : new DateTime(y + 1, 2, 1);
                    return false;
                case ShelfTheme.Easter:
                    var begin = new DateTime(y, 3, 1);
                    // Easter stays open from 1 March through the Monday after Easter Sunday, a
                    // wider window than ByDate's nine days, so a chosen Easter shows for the whole
                    // of that span.
                    var after = EasterSunday(y).AddDays(1);
                    if (d >= begin && d <= after) return true;
                    opens = d < begin ? begin : new DateTime(y + 1, 3, 1);
                    return false;
                default:
                    // Classic, Christmas, Halloween and Auto have no window and are always open.
                    return true;
            }
        }

        /// <summary>
        /// The same check against the clock, for callers that only need the answer.
        /// </summary>
        internal static bool IsOpen(ShelfTheme t)
        {
            DateTime opens;
            return IsOpen(t, DateTime.Now, out opens);
        }

        internal static string LockText(ShelfTheme t)
        {
            DateTime opens;
            // When the theme is open there is no message, so the result is null.
            if (IsOpen(t, DateTime.Now, out opens)) return null;
            // The invariant culture and the "dddd d MMMM yyyy" pattern give an English weekday,
            // day, full month name and year, whatever the user's locale.
            return "Locked. " + Title(t) + " opens on "
                + opens.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture) + ".";
        }

        /// <summary>The vernal equinox — the first day of spring: 19 or 20 March.</summary>
        internal static DateTime SpringStart(int year)
        {
            // u counts millennia from 2000. The polynomial gives the March equinox as a Julian
            // Ephemeris Day.
            double u = (year - 2000) / 1000.0;
            double jde = 2451623.80984 + 365242.37404 * u + 0.05169 * u * u - 0.00411 * u * u * u - 0.00057 * u * u * u * u;
            // 2451545.0 is the Julian day of the J2000.0 epoch (noon), so the difference is the
            // number of days after that noon. For year 2000, u is 0 and the equinox falls about
            // 78.81 days after it.
            var utc = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(jde - 2451545.0);
            // Taking the date after converting to local time means the first day of spring can
            // differ by time zone.
            return utc.ToLocalTime().Date;
        }

        /// <summary>The year being welcomed: from July on, the coming one.</summary>
        internal static int NewYearNumber(DateTime d)
        {
            // Example: a December date gives the next year's number; months 1 to 6 keep the
            // current year.
            return d.Month < 7 ? d.Year : d.Year + 1;
        }

        /// <summary>Easter Sunday for any Gregorian year — the Meeus/Jones/Butcher algorithm.</summary>
        internal static DateTime EasterSunday(int y)
        {
            // Integer division throughout; each step of the algorithm relies on truncation toward
            // zero, which is correct for the positive years DateTime allows.
            int a = y % 19, b = y / 100, c = y % 100;
            int e = b / 4, f = b % 4, g = (b + 8) / 25, h = (b - g + 1) / 3;
            int i = (19 * a + b - e - h + 15) % 30, j = c / 4, k = c % 4;
            int l = (32 + 2 * f + 2 * j - i - k) % 7, m = (a + 11 * i + 22 * l) / 451;
            // The value i + l − 7m + 114 splits into month and day. For example, 123 gives month
            // 123 / 31 = 3 and day 123 mod 31 + 1 = 31. Only March or April can result.
            int month = (i + l - 7 * m + 114) / 31, day = (i + l - 7 * m + 114) % 31 + 1;
            return new DateTime(y, month, day);
        }

        // --- look and feel ---------------------------------------------------------------

        internal static Palette PaletteOf(ShelfTheme t)
        {
            // Each palette sets the same eight slots, so a new theme must fill all of them.
            switch (t)
            {
                case ShelfTheme.Christmas:
                    return new Palette
                    {
                        Frame = C(0.46f, 0.05f, 0.06f), Board = C(0.9f, 0.9f, 0.87f), Back = C(0.07f, 0.25f, 0.13f),
                        Trim = C(0.86f, 0.66f, 0.22f), Header = C(0.09f, 0.31f, 0.16f), Strip = C(1f, 0.92f, 0.76f),
                        Lamp = C(1f, 0.85f, 0.68f), Accent = C(0.95f, 0.36f, 0.34f),
                    };
                case ShelfTheme.Halloween:
                    return new Palette
                    {
                        Frame = C(0.12f, 0.07f, 0.16f), Board = C(0.27f, 0.18f, 0.12f), Back = C(0.08f, 0.05f, 0.1f),
                        Trim = C(1f, 0.46f, 0.06f), Header = C(0.2f, 0.09f, 0.27f), Strip = C(1f, 0.55f, 0.16f),
                        Lamp = C(1f, 0.55f, 0.2f), Accent = C(1f, 0.55f, 0.12f),
                    };
                case ShelfTheme.Spring:
                    return new Palette
                    {
                        Frame = C(0.5f, 0.78f, 0.64f), Board = C(0.86f, 0.77f, 0.6f), Back = C(0.86f, 0.93f, 0.84f),
                        Trim = C(0.96f, 0.62f, 0.74f), Header = C(0.98f, 0.92f, 0.62f), Strip = C(1f, 0.98f, 0.9f),
                        Lamp = C(1f, 0.97f, 0.9f), Accent = C(0.55f, 0.88f, 0.62f),
                    };
                case ShelfTheme.Easter:
                    return new Palette
                    {
                        Frame = C(0.7f, 0.6f, 0.86f), Board = C(0.96f, 0.92f, 0.8f), Back = C(1f, 0.95f, 0.76f),
                        Trim = C(0.55f, 0.85f, 0.7f), Header = C(0.62f, 0.8f, 0.95f), Strip = C(1f, 0.97f, 0.9f),
                        Lamp = C(1f, 0.94f, 0.86f), Accent = C(0.8f, 0.68f, 0.98f),
                    };
                case ShelfTheme.NewYear:
                    return new Palette
                    {
                        Frame = C(0.05f, 0.05f, 0.06f), Board = C(0.2f, 0.2f, 0.22f), Back = C(0.06f, 0.07f, 0.15f),
                        Trim = C(0.9f, 0.72f, 0.3f), Header = C(0.08f, 0.08f, 0.14f), Strip = C(1f, 0.85f, 0.55f),
                        Lamp = C(1f, 0.88f, 0.7f), Accent = C(0.98f, 0.8f, 0.36f),
                    };
                // Classic, Auto and any other theme take this palette. Its lamp colour comes from
                // ShelfModel rather than from a literal.
                default:
                    return new Palette
                    {
                        Frame = C(0.15f, 0.18f, 0.22f), Board = C(0.62f, 0.64f, 0.65f), Back = C(0.26f, 0.29f, 0.33f),
                        Trim = C(0.95f, 0.78f, 0.22f), Header = C(0.06f, 0.07f, 0.11f), Strip = C(0.45f, 0.95f, 0.95f),
                        Lamp = ShelfModel.LampColor, Accent = C(0.45f, 0.92f, 0.86f),
                    };
            }
        }

        /// <summary>
        /// Maps each theme to the motion style the shelf animates with.
        /// </summary>
        internal static Motion MotionOf(ShelfTheme t)
        {
            switch (t)
            {
                case ShelfTheme.Christmas: return Motion.Twinkle;
                case ShelfTheme.Halloween: return Motion.Flicker;
                case ShelfTheme.NewYear: return Motion.Pulse;
                // Spring, Easter, Classic and Auto get no motion.
                default: return Motion.None;
            }
        }
    }
}
