/*
 * Turns pasted, pipe-separated group lines into MyGroup records keyed by group id, and suggests
 * area and type tags by substring matching against fixed word lists.
 */
namespace RealtorAuto.Core;

public static class GroupCatalog
{
    public static MyGroup[] ParseLines(string text, bool enabled)
    {
        var result = new Dictionary<string, MyGroup>();
        int lineNumber = 0;
        foreach (string raw in text.Split('\n'))
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Fields are trimmed, so a blank name column falls back to "社團 " plus the id.
            string[] parts = raw.Trim().Split('|', StringSplitOptions.TrimEntries);
            try
            {
                if (parts.Length > 4) throw new ArgumentException("最多四欄：網址 | 名稱 | 地區 | 類型。");
                string id = FacebookUrls.GroupId(parts[0])
                    ?? throw new ArgumentException("請使用數字社團 ID 的 Facebook HTTPS 網址。");
                string name = parts.ElementAtOrDefault(1);
                // Keyed by id, so a later line for the same group replaces the earlier one; the
                // link is rebuilt from the id alone.
                result[id] = new MyGroup(id,
                    string.IsNullOrWhiteSpace(name) ? "社團 " + id : name,
                    "https://www.facebook.com/groups/" + id,
                    parts.ElementAtOrDefault(2) ?? "",
                    parts.ElementAtOrDefault(3) ?? "",
                    enabled);
            }
            catch (ArgumentException error)
            {
                // The one-based count includes skipped blank lines, so it matches the pasted text.
                throw new ArgumentException($"第 {lineNumber} 行：{error.Message}", error);
            }
        }
        if (result.Count == 0) throw new ArgumentException("請先貼上社團網址清單。");
        return [.. result.Values];
    }

    public static (string Regions, string PropertyTypes) SuggestTags(string name)
    {
        string[] cities = ["台南", "臺南", "高雄", "永康", "歸仁", "仁德", "安南", "東區", "南區", "北區", "新市", "善化", "安平"];
        string[] types = ["透天", "大樓", "公寓", "土地", "店面", "套房", "租屋", "農地", "建地", "廠房"];
        // Matches keep list order; "台南永康透天" gives ("台南、永康", "透天").
        return (string.Join('、', cities.Where(name.Contains)), string.Join('、', types.Where(name.Contains)));
    }
}
