/*
 * Maps free-form country hints (ISO-style codes, display names, aliases and flag emoji) to
 * lowercase flag codes and to packaged PNG flag asset URIs, falling back to "xx" when nothing
 * resolves. Match is the shared resolver: it tries an exact code key, then a normalized alias,
 * then a normalized display name, and Asset chains it over two inputs. ForLink applies a longer
 * chain to a link's remark and host: it reads emoji flag pairs, then the flag-free text as a
 * whole, then single words through ForWord, then a two-letter host prefix. WithoutFlags strips
 * flag emoji so those later text steps see plain words.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvanor.Models;

/// <summary>Resolves flag codes and asset paths from ISO 3166-1/3166-2 codes, names and aliases.</summary>
public static class FlagCatalog
{
    /// <summary>
    /// Code-to-display-name table with a case-insensitive comparer. Both flag codes and normalized
    /// display names are matched against it. "xx" is the unknown fallback; Match, Known and the
    /// name scans skip it, so user input never resolves to it and it only appears as the default.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ad"]="Andorra",["ae"]="United Arab Emirates",["af"]="Afghanistan",["ag"]="Antigua and Barbuda",["ai"]="Anguilla",["al"]="Albania",["am"]="Armenia",["ao"]="Angola",["aq"]="Antarctica",["ar"]="Argentina",["arab"]="League of Arab States",["as"]="American Samoa",
        ["asean"]="Association of Southeast Asian Nations",["at"]="Austria",["au"]="Australia",["aw"]="Aruba",["ax"]="Aland Islands",["az"]="Azerbaijan",
        ["ba"]="Bosnia and Herzegovina",["bb"]="Barbados",["bd"]="Bangladesh",["be"]="Belgium",["bf"]="Burkina Faso",["bg"]="Bulgaria",["bh"]="Bahrain",["bi"]="Burundi",
        ["bj"]="Benin",["bl"]="Saint Barthélemy",["bm"]="Bermuda",["bn"]="Brunei Darussalam",["bo"]="Bolivia",["bq"]="Bonaire, Sint Eustatius and Saba",["br"]="Brazil",["bs"]="Bahamas",
        ["bt"]="Bhutan",["bv"]="Bouvet Island",["bw"]="Botswana",["by"]="Belarus",["bz"]="Belize",
        ["ca"]="Canada",["cc"]="Cocos (Keeling) Islands",["cd"]="Democratic Republic of the Congo",["cefta"]="Central European Free Trade Agreement",["cf"]="Central African Republic",
        ["cg"]="Republic of the Congo",["ch"]="Switzerland",["ci"]="Côte d'Ivoire",["ck"]="Cook Islands",["cl"]="Chile",["cm"]="Cameroon",["cn"]="China",
        ["co"]="Colombia",["cp"]="Clipperton Island",["cr"]="Costa Rica",["cu"]="Cuba",["cv"]="Cabo Verde",["cw"]="Curaçao",["cx"]="Christmas Island",
        ["cy"]="Cyprus",["cz"]="Czech Republic",
        ["de"]="Germany",["dg"]="Diego Garcia",["dj"]="Djibouti",["dk"]="Denmark",["dm"]="Dominica",["do"]="Dominican Republic",["dz"]="Algeria",
        ["eac"]="East African Community",["ec"]="Ecuador",["ee"]="Estonia",["eg"]="Egypt",["eh"]="Western Sahara",["er"]="Eritrea",
        ["es"]="Spain",["es-ct"]="Catalonia",["es-ga"]="Galicia",["es-pv"]="Basque Country",["et"]="Ethiopia",["eu"]="Europe",
        ["fi"]="Finland",["fj"]="Fiji",["fk"]="Falkland Islands",["fm"]="Federated States of Micronesia",["fo"]="Faroe Islands",["fr"]="France",
        ["ga"]="Gabon",["gb"]="United Kingdom",["gb-eng"]="England",["gb-nir"]="Northern Ireland",["gb-sct"]="Scotland",["gb-wls"]="Wales",
        ["gd"]="Grenada",["ge"]="Georgia",["gf"]="French Guiana",["gg"]="Guernsey",["gh"]="Ghana",["gi"]="Gibraltar",["gl"]="Greenland",
        ["gm"]="Gambia",["gn"]="Guinea",["gp"]="Guadeloupe",["gq"]="Equatorial Guinea",["gr"]="Greece",["gs"]="South Georgia and the South Sandwich Islands",
        ["gt"]="Guatemala",["gu"]="Guam",["gw"]="Guinea-Bissau",["gy"]="Guyana",
        ["hk"]="Hong Kong",["hm"]="Heard Island and McDonald Islands",["hn"]="Honduras",["hr"]="Croatia",["ht"]="Haiti",["hu"]="Hungary",
        ["ic"]="Canary Islands",["id"]="Indonesia",["ie"]="Ireland",["il"]="Israel",["im"]="Isle of Man",["in"]="India",["io"]="British Indian Ocean Territory",
        ["iq"]="Iraq",["ir"]="Iran",["is"]="Iceland",["it"]="Italy",
        ["je"]="Jersey",["jm"]="Jamaica",["jo"]="Jordan",["jp"]="Japan",
        ["ke"]="Kenya",["kg"]="Kyrgyzstan",["kh"]="Cambodia",["ki"]="Kiribati",["km"]="Comoros",["kn"]="Saint Kitts and Nevis",["kp"]="North Korea",
        ["kr"]="South Korea",["kw"]="Kuwait",["ky"]="Cayman Islands",["kz"]="Kazakhstan",
        ["la"]="Laos",["lb"]="Lebanon",["lc"]="Saint Lucia",["li"]="Liechtenstein",["lk"]="Sri Lanka",["lr"]="Liberia",["ls"]="Lesotho",
        ["lt"]="Lithuania",["lu"]="Luxembourg",["lv"]="Latvia",["ly"]="Libya",
        ["ma"]="Morocco",["mc"]="Monaco",["md"]="Moldova",["me"]="Montenegro",["mf"]="Saint Martin",["mg"]="Madagascar",["mh"]="Marshall Islands",
        ["mk"]="North Macedonia",["ml"]="Mali",["mm"]="Myanmar",["mn"]="Mongolia",["mo"]="Macau",["mp"]="Northern Mariana Islands",["mq"]="Martinique",
        ["mr"]="Mauritania",["ms"]="Montserrat",["mt"]="Malta",["mu"]="Mauritius",["mv"]="Maldives",["mw"]="Malawi",["mx"]="Mexico",["my"]="Malaysia",
        ["mz"]="Mozambique",["na"]="Namibia",["nc"]="New Caledonia",["ne"]="Niger",["nf"]="Norfolk Island",["ng"]="Nigeria",["ni"]="Nicaragua",
        ["nl"]="Netherlands",["no"]="Norway",["np"]="Nepal",["nr"]="Nauru",["nu"]="Niue",["nz"]="New Zealand",
        ["om"]="Oman",["pa"]="Panama",["pc"]="Pacific Community",["pe"]="Peru",["pf"]="French Polynesia",["pg"]="Papua New Guinea",["ph"]="Philippines",
        ["pk"]="Pakistan",["pl"]="Poland",["pm"]="Saint Pierre and Miquelon",["pn"]="Pitcairn",["pr"]="Puerto Rico",["ps"]="State of Palestine",
        ["pt"]="Portugal",["pw"]="Palau",["py"]="Paraguay",
        ["qa"]="Qatar",["re"]="Réunion",["ro"]="Romania",["rs"]="Serbia",["ru"]="Russia",["rw"]="Rwanda",
        ["sa"]="Saudi Arabia",["sb"]="Solomon Islands",["sc"]="Seychelles",["sd"]="Sudan",["se"]="Sweden",["sg"]="Singapore",["sh"]="Saint Helena, Ascension and Tristan da Cunha",
        ["sh-ac"]="Ascension Island",["sh-hl"]="Saint Helena",["sh-ta"]="Tristan da Cunha",["si"]="Slovenia",["sj"]="Svalbard and Jan Mayen",
        ["sk"]="Slovakia",["sl"]="Sierra Leone",["sm"]="San Marino",["sn"]="Senegal",["so"]="Somalia",["sr"]="Suriname",["ss"]="South Sudan",
        ["st"]="Sao Tome and Principe",["sv"]="El Salvador",["sx"]="Sint Maarten",["sy"]="Syria",["sz"]="Eswatini",
        ["tc"]="Turks and Caicos Islands",["td"]="Chad",["tf"]="French Southern Territories",["tg"]="Togo",["th"]="Thailand",["tj"]="Tajikistan",["tk"]="Tokelau",
        ["tl"]="Timor-Leste",["tm"]="Turkmenistan",["tn"]="Tunisia",["to"]="Tonga",["tr"]="Türkiye",["tt"]="Trinidad and Tobago",["tv"]="Tuvalu",["tw"]="Taiwan",["tz"]="Tanzania",
        ["ua"]="Ukraine",["ug"]="Uganda",["um"]="United States Minor Outlying Islands",["un"]="United Nations",["us"]="United States of America",["uy"]="Uruguay",["uz"]="Uzbekistan",
        ["va"]="Holy See",["vc"]="Saint Vincent and the Grenadines",["ve"]="Venezuela",["vg"]="Virgin Islands (British)",["vi"]="Virgin Islands (U.S.)",["vn"]="Vietnam",["vu"]="Vanuatu",
        ["wf"]="Wallis and Futuna",["ws"]="Samoa",["xk"]="Kosovo",["xx"]="Unknown",["ye"]="Yemen",["yt"]="Mayotte",["za"]="South Africa",["zm"]="Zambia",["zw"]="Zimbabwe"
    };

    /// <summary>
    /// Extra spellings keyed in the form Normalize produces (lowercase ASCII letters and digits
    /// only). ForWord also looks up the two-letter keys ("uk", "ac", "ta") directly. Each value is
    /// a key of Names.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["uk"]="gb",["ac"]="sh-ac",["ta"]="sh-ta",["greatbritain"]="gb",["unitedkingdomofgreatbritainandnorthernireland"]="gb",["usa"]="us",["unitedstatesofamerica"]="us",
        ["uae"]="ae",["turkiye"]="tr",["turkey"]="tr",["czechrepublic"]="cz",["southkorea"]="kr",["republicofkorea"]="kr",["northkorea"]="kp",
        ["democraticpeoplesrepublicofkorea"]="kp",["russianfederation"]="ru",["russia"]="ru",["vietnam"]="vn",["laos"]="la",["laopeoplesdemocraticrepublic"]="la",
        ["iran"]="ir",["syria"]="sy",["moldova"]="md",["tanzania"]="tz",["bolivia"]="bo",["venezuela"]="ve",["brunei"]="bn",["capeverde"]="cv",["caboverde"]="cv",
        ["ivorycoast"]="ci",["cotedivoire"]="ci",["democraticrepublicofthecongo"]="cd",["drcongo"]="cd",["drc"]="cd",["republicofthecongo"]="cg",["swaziland"]="sz",
        ["eswatini"]="sz",["macedonia"]="mk",["northmacedonia"]="mk",["palestine"]="ps",["vaticancity"]="va",["holysee"]="va",["burma"]="mm",["easttimor"]="tl",
        ["europeanunion"]="eu",["hongkong"]="hk",["macao"]="mo",["macau"]="mo",["taiwan"]="tw"
    };

    /// <summary>
    /// Decomposes to FormD so accents become separate marks, then keeps only ASCII letters and
    /// digits, lowercased. For example, "Côte d'Ivoire" becomes "cotedivoire" and "Türkiye" becomes
    /// "turkiye", which lines up user text with Aliases keys and normalized Names values.
    /// </summary>
    private static string Normalize(string value) => new([.. value.Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsAsciiLetterOrDigit(c))
        .Select(char.ToLowerInvariant)]);

    /// <summary>
    /// Returns a Names key, or null when nothing matches.
    /// </summary>
    private static string? Match(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Direct code form, for example " GB_ENG " becomes "gb-eng", so regional codes with
        // underscores still hit Names.
        var direct = value.Trim().ToLowerInvariant().Replace('_', '-');
        // Excluding "xx" here keeps the literal input "xx" from counting as a resolved country, so
        // callers fall through to their next source.
        if (direct != "xx" && Names.ContainsKey(direct)) return direct;
        var normal = Normalize(value);
        // An alias wins over a display-name match. The name scan is linear and normalizes every
        // entry on each call. When nothing matches, FirstOrDefault yields a default pair whose Key
        // is null.
        return Aliases.TryGetValue(normal, out var alias) ? alias
            : Names.FirstOrDefault(item => item.Key != "xx" && Normalize(item.Value) == normal).Key;
    }

    /// <summary>
    /// Country is tried before name, and "xx" is the last resort, so the URI always names a PNG.
    /// For example, Asset("UK", null) resolves "uk" through Aliases to "gb" and gives
    /// ".../Flags/gb.png".
    /// </summary>
    public static string Asset(string? country, string? name) => $"avares://Galvanor/Assets/Flags/{Match(country) ?? Match(name) ?? "xx"}.png";
    private static bool Known(string? code) => code is not null && code != "xx" && Names.ContainsKey(code);
    /// <summary>
    /// Regional indicator symbols, U+1F1E6 for A through U+1F1FF for Z. Two in a row form a country
    /// flag emoji.
    /// </summary>
    private static bool Regional(Rune rune) => rune.Value is >= 0x1F1E6 and <= 0x1F1FF;

    /// <summary>
    /// Removes flag emoji from the text and keeps everything else in order.
    /// </summary>
    public static string WithoutFlags(string remark)
    {
        // Materialized as runes so astral characters count as one unit and the next rune can be
        // peeked at.
        var runes = remark.EnumerateRunes().ToList();
        var result = new StringBuilder();
        for (var index = 0; index < runes.Count; index++)
        {
            var value = runes[index].Value;
            // U+1F3F4 followed by a tag character starts a tag-sequence flag such as a subdivision
            // flag. The black flag itself is dropped only in that case and kept when it stands
            // alone.
            var emojiTag = value == 0x1F3F4 && index + 1 < runes.Count && runes[index + 1].Value is >= 0xE0020 and <= 0xE007F;
            // Tag characters in U+E0020..U+E007F are dropped wherever they occur, which also
            // removes the rest of a tag sequence after its leading flag.
            if (Regional(runes[index]) || value is >= 0xE0020 and <= 0xE007F || emojiTag) continue;
            result.Append(runes[index].ToString());
        }
        return result.ToString();
    }

    /// <summary>
    /// Picks a flag code for a link, trying emoji, whole text, single words and then host prefix,
    /// and returning the first hit or "xx".
    /// </summary>
    public static string ForLink(string remark, string host, bool isAddress)
    {
        // Holds the first regional indicator of a possible pair. Any non-indicator rune clears it,
        // so only adjacent indicators pair up.
        Rune? pending = null;
        foreach (var rune in remark.EnumerateRunes())
        {
            if (!Regional(rune)) { pending = null; continue; }
            if (pending is not { } first) { pending = rune; continue; }
            // Maps each indicator to a letter by its offset from U+1F1E6, so U+1F1E9 U+1F1EA gives
            // "de".
            Span<char> letters = stackalloc char[2] { (char)('a' + first.Value - 0x1F1E6), (char)('a' + rune.Value - 0x1F1E6) };
            var code = new string(letters);
            if (Known(code)) return code;
            // An unknown pair is discarded whole, so the next indicator starts a fresh pair
            // instead of pairing with this pair's second half.
            pending = null;
        }
        var text = WithoutFlags(remark).Trim();
        // The whole remark is tried first so multi-word names such as "United Kingdom" match
        // before the text is split into words.
        var match = Match(text);
        if (match is not null) return match;
        var word = new StringBuilder();
        // The trailing space is a sentinel that flushes the last word. Any non-letter, including
        // digits and punctuation, ends a word.
        foreach (var character in text + ' ')
        {
            if (char.IsLetter(character)) { word.Append(character); continue; }
            var value = ForWord(word.ToString());
            if (value is not null) return value;
            word.Clear();
        }
        if (!isAddress)
        {
            // Only the first host label is used. It must be exactly two lowercase letters,
            // optionally followed by digits with an optional '-' or '_' separator:
            // "de-3.example.net" and "us01.example.net" yield "de" and "us", while "DE1" or "deu"
            // do not.
            var prefix = Regex.Match(host.Split('.', StringSplitOptions.None)[0], "^([a-z]{2})(?:[-_]?[0-9]+)?$");
            if (prefix is { Success: true } && Known(prefix.Groups[1].Value)) return prefix.Groups[1].Value;
        }
        return "xx";
    }

    /// <summary>
    /// Resolves one letters-only word, or returns null.
    /// </summary>
    private static string? ForWord(string word)
    {
        if (word.Length == 2)
        {
            // Two-letter words count only when fully uppercase ASCII, so ordinary words like "in"
            // or "to" are not read as India or Tonga, while "UK" and "AC" still reach Aliases.
            if (!word.All(char.IsAsciiLetterUpper)) return null;
            var country = word.ToLowerInvariant();
            return Known(country) ? country : Aliases.TryGetValue(country, out var alias) ? alias : null;
        }
        // Single letters are ignored. Longer words go through the same alias-then-name lookup as
        // Match, but without the direct code check.
        if (word.Length < 3) return null;
        var normal = Normalize(word);
        return Aliases.TryGetValue(normal, out var value) ? value : Names.FirstOrDefault(item => item.Key != "xx" && Normalize(item.Value) == normal).Key;
    }
}
