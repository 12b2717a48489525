/*
 * Translates UI text through a JSON catalog of entries. Each entry has a source string and
 * English, Spanish and Chinese variants. The constructor indexes every variant for exact lookup.
 * It turns each string containing format placeholders into an anchored regex that captures the
 * placeholder values. Text tries protected names first, then an exact match, then those regexes,
 * bucketed by their first three characters. It then substitutes the captured values into the
 * target language's template and caches the result.
 */
using System.Text;using System.Text.Json;using System.Text.RegularExpressions;
namespace Zircon.Localization;
public sealed class PreparedTextCatalog{
 /// <summary>
 /// This matches .NET composite format items such as {0}, {1,-5} and {2:N0}, capturing only the
 /// index.
 /// </summary>
 static readonly Regex Placeholder=new(@"\{(?<index>\d+)(?:,-?\d+)?(?::[^{}]+)?\}",RegexOptions.CultureInvariant);
 public const int CacheLimit=2048;readonly Dictionary<string,Entry>exact=new(StringComparer.Ordinal),byId=new(StringComparer.Ordinal);
 readonly Dictionary<string,List<Pattern>>patterns=new(StringComparer.Ordinal);readonly List<Pattern>leadingPatterns=new();
 /// <summary>
 /// The cache is keyed by language index and normalized text. It stores misses as well, and is
 /// guarded by gate.
 /// </summary>
 readonly Dictionary<(int,string),string>cache=new();readonly object gate=new();readonly HashSet<string>names;
 public PreparedTextCatalog(Stream entries,Stream protectedNames)
 {
 names=new(JsonSerializer.Deserialize<string[]>(protectedNames)??Array.Empty<string>(),StringComparer.Ordinal);
 var loaded=JsonSerializer.Deserialize<Entry[]>(entries)??Array.Empty<Entry>();
 foreach(var e in loaded)
 {
  // A duplicate Id makes Add throw. For exact keys the first entry stored wins.
  byId.Add(e.Id,e);if(!string.IsNullOrEmpty(e.Source))exact.TryAdd(Normalize(e.Source),e);
 }
 // Source strings always take precedence over translated variants during lookup.
 foreach(var e in loaded)
  foreach(var v in new[]{e.English,e.Spanish,e.Chinese})
   if(!string.IsNullOrEmpty(v))exact.TryAdd(Normalize(v),e);
 foreach(var item in exact)
 {
  var placeholders=Placeholder.Matches(item.Key);
  if(placeholders.Count==0)continue;
  var prefix=item.Key[..placeholders[0].Index];
  // The anchor is the longest literal piece with at least three letters. For example, "You got {0}
  // gold" yields "You got ". A key without such a piece gets no pattern.
  var anchor=Placeholder.Split(item.Key).Where(s=>s.Count(char.IsLetter)>=3).OrderByDescending(s=>s.Length).FirstOrDefault();
  if(anchor==null)continue;var pattern=new StringBuilder(@"\A");int last=0;
  foreach(Match match in placeholders)
  {
   pattern.Append(Regex.Escape(item.Key[last..match.Index]));
   pattern.Append("(?<p").Append(match.Groups["index"].Value).Append(">.*?)");
   last=match.Index+match.Length;
  }
  pattern.Append(Regex.Escape(item.Key[last..])).Append(@"\z");
  // Specificity is the literal length without placeholders. The regex runs in non-backtracking
  // mode with a 25 ms timeout.
  var rule=new Pattern(item.Value,new(pattern.ToString(),RegexOptions.Singleline|RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(25)),anchor,Placeholder.Replace(item.Key,"").Length);
  // A key whose literal prefix has three or more letters is bucketed under its first three
  // characters. Any other key goes to leadingPatterns, which is tried on every lookup.
  if(prefix.Length>=3&&prefix.Count(char.IsLetter)>=3)
  {
   var key=item.Key[..3];
   if(!patterns.TryGetValue(key,out var bucket))patterns[key]=bucket=new();
   bucket.Add(rule);
  }
  else leadingPatterns.Add(rule);
 }
 // Sorting by descending specificity means the longest literal template matches first.
 foreach(var bucket in patterns.Values)bucket.Sort((a,b)=>b.Specificity.CompareTo(a.Specificity));
 leadingPatterns.Sort((a,b)=>b.Specificity.CompareTo(a.Specificity));
 }
 /// <summary>
 /// Any unrecognized or null language maps to 0, which selects English.
 /// </summary>
 public int CachedCount{get{lock(gate)return cache.Count;}}public int EntryCount=>byId.Count;public static int LanguageIndex(string language)=>language?.ToUpperInvariant()switch{"SPANISH"or"ES"=>1,"CHINESE"or"ZH"=>2,_=>0};
 /// <summary>
 /// CRLF and lone CR are both folded to LF so that keys and lookups compare alike.
 /// </summary>
 static string Normalize(string value)=>value.Contains('\r')?value.Replace("\r\n","\n").Replace('\r','\n'):value;
 public string Key(string id,int language,string fallback)=>byId.TryGetValue(id,out var entry)?NonEmpty(entry.Select(language),fallback):fallback;
 static string NonEmpty(string value,string fallback)=>string.IsNullOrWhiteSpace(value)?fallback:value;
 public string Template(string value,int language)=>value!=null&&exact.TryGetValue(Normalize(value),out var entry)?NonEmpty(entry.Select(language),value):value;
 /// <summary>
 /// When original has no exact entry, the fallback text, or else the original, goes through full
 /// pattern translation.
 /// </summary>
 public string Page(string original,int language,string fallback)=>original!=null&&exact.TryGetValue(Normalize(original),out var entry)?NonEmpty(entry.Select(language),fallback??original):Text(fallback??original,language);
 public string Text(string value,int language)
 {
  // Protected names and strings longer than 32768 characters are returned untranslated.
  if(string.IsNullOrEmpty(value)||value.Length>32768||names.Contains(value))return value;value=Normalize(value);
  if(exact.TryGetValue(value,out var exactHit))return NonEmpty(exactHit.Select(language),value);
  if(value.Length<3)return value;patterns.TryGetValue(value[..3],out var candidates);
  lock(gate)
  {
   if(cache.TryGetValue((language,value),out var cached))return cached;
   var result=value;
   foreach(var candidate in (candidates??Enumerable.Empty<Pattern>()).Concat(leadingPatterns))
   {
    // This substring check cheaply skips candidates before the regex runs.
    if(!value.Contains(candidate.Anchor,StringComparison.Ordinal))continue;
    System.Text.RegularExpressions.Match match;
    try{match=candidate.Expression.Match(value);}catch(RegexMatchTimeoutException){continue;}
    if(!match.Success)continue;
    // A matched entry with no text for this language stops the search and leaves the input
    // unchanged.
    var translation=candidate.Entry.Select(language);if(string.IsNullOrEmpty(translation))break;
    // Placeholders in the translation receive the captured values. For example, "Ganaste {0} oro"
    // with p0 = "50" gives "Ganaste 50 oro". An index with no matching group keeps its literal
    // {n}.
    result=Placeholder.Replace(translation,m=>match.Groups["p"+m.Groups["index"].Value].Success?match.Groups["p"+m.Groups["index"].Value].Value:m.Value);
    break;
   }
   // Reaching the limit clears the whole cache rather than evicting single entries.
   if(cache.Count>=CacheLimit)cache.Clear();cache[(language,value)]=result;return result;
  }
 }
 public sealed class Entry{public string Id{get;set;}public string Source{get;set;}public string English{get;set;}public string Spanish{get;set;}public string Chinese{get;set;}public string Select(int language)=>language switch{1=>Spanish,2=>Chinese,_=>English};}
 sealed record Pattern(Entry Entry,Regex Expression,string Anchor,int Specificity);
}
