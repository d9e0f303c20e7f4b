using System;
using System.Runtime.InteropServices;

namespace VRopter.World
{
    /// <summary>
    /// The language the game runs in, taken from the user's locale or from a
    /// -l option on the command line. UK English and Japanese drive on the left;
    /// every other language drives on the right.
    /// </summary>
    public static class OriginalLanguage
    {
        public const int English = 1;
        public const int UKEnglish = 2;
        public const int Japanese = 44;

        /// <summary>
        /// Zero means not yet detected, so detection runs on the first read of Index and the result
        /// is cached; Detect never returns zero.
        /// </summary>
        private static int index;

        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        /// <summary>1-based position in the list of language names.</summary>
        public static int Index
        {
            get
            {
                if (index == 0) index = Detect();
                return index;
            }
        }

        public static bool DrivesOnRight
        {
            // UK English (2) and Japanese (44) drive on the left.
            get { return Index != UKEnglish && Index != Japanese; }
        }

        private static int Detect()
        {
            // Only the low 16 bits are kept, the language-and-region part of the LCID; unknown
            // locales fall back to English.
            int result = FromLcid(UserLcid() & 0xFFFF);

            // A -l option on the command line overrides the system language,
            // so the whole thing can be tested without changing Windows.
            string[] args = Environment.GetCommandLineArgs();
            // Index 0 is the program path, so scanning starts at 1. Only the first -l, /l or \l
            // switch counts, in either case.
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Length >= 2 && (a[0] == '-' || a[0] == '/' || a[0] == '\\')
                    && (a[1] == 'l' || a[1] == 'L'))
                {
                    // The name follows the switch directly, as in -lJapanese. An unknown or empty
                    // name gives English, not the system language.
                    result = FindByName(a.Substring(2));
                    break;
                }
            }
            // Uses the same left-driving rule as DrivesOnRight; if one changes, change both.
            UnityEngine.Debug.Log(string.Format(
                "Language index {0}: drives on the {1}", result,
                (result == UKEnglish || result == Japanese) ? "left" : "right"));
            return result;
        }

        private static int FindByName(string name)
        {
            // Names is 0-based and indexes are 1-based, so "English" gives 1 and "Japanese" gives
            // 44, matching the constants above.
            for (int i = 0; i < Names.Length; i++)
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            return English;
        }

        /// <summary>
        /// Order is significant: each name's position plus one is its index, and FromLcid returns
        /// those numbers directly.
        /// </summary>
        private static readonly string[] Names = new[]
        {
            "English", "UKEnglish", "French", "German", "Italian", "Spanish", "Dutch",
            "Danish", "Polish", "Portuguese", "Swedish", "Hebrew", "Arabic", "Bulgarian",
            "Cyrillic", "Russian", "Catalan", "Czech", "Greek", "Norwegian", "Finnish",
            "Hungarian", "Icelandic", "Romanian", "Latin", "Slovak", "Albanian", "Thai",
            "Turkish", "Urdu", "Bahasa", "SwissFrench", "CanadianFrench", "BelgianFrench",
            "SwissGerman", "SwissItalian", "BelgianDutch", "MexicanSpanish",
            "BrazilianPortuguese", "RhaetoRomanic", "Korean", "Chinese", "SimplifiedChinese",
            "Japanese",
        };

        private static int FromLcid(int lcid)
        {
            switch (lcid)
            {
                case 0x0405: return 18;                 // cs_CZ
                case 0x0406: return 8;                  // da_DK
                case 0x0407: case 0x0807: case 0x0C07:
                    return 4;                           // de_DE, de_CH, de_AT
                case 0x0408: return 19;                 // el_GR
                case 0x0409: case 0x1009:
                    return English;                     // en_US, en_CA
                case 0x040A: case 0x080A: case 0x0C0A:
                    return 6;                           // es_ES, es_MX
                case 0x040B: return 21;                 // fi_FI
                case 0x040C: case 0x080C: case 0x0813:
                case 0x0C0C: case 0x100C:
                    return 3;                           // fr_FR, fr_BE, nl_BE, fr_CA, fr_CH
                case 0x040E: return 22;                 // hu_HU
                case 0x040F: return 23;                 // is_IS
                case 0x0410: case 0x0810:
                    return 5;                           // it_IT, it_CH
                case 0x0411: return Japanese;           // ja_JP
                case 0x0413: return 7;                  // nl_NL
                case 0x0414: case 0x0814:
                    return 20;                          // nb_NO, nn_NO
                case 0x0415: return 9;                  // pl_PL
                case 0x0416: case 0x0816:
                    return 10;                          // pt_BR, pt_PT
                case 0x0419: return 16;                 // ru_RU
                case 0x041B: return 26;                 // sk_SK
                case 0x041D: return 11;                 // sv_SE
                case 0x041F: return 29;                 // tr_TR
                // These four locales map to UKEnglish and so drive on the left.
                case 0x0809: case 0x0C09: case 0x1409: case 0x1809:
                    return UKEnglish;                   // en_GB, en_AU, en_NZ, en_IE
            }
            return English;
        }

        private static int UserLcid()
        {
            return GetUserDefaultLCID();
        }
    }
}
