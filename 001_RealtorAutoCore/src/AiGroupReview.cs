/*
 * Checks AI suggestions for a group's rules and entry questions against what the agent typed and
 * confirmed, then renders them as review text. Validate(input) limits the group address, name,
 * rules, questions and facts. Validate(selection, input) reruns that check, then requires exactly
 * one answer per question, rule quotes copied exactly from the rule text, and fact keys drawn only
 * from the confirmed facts. Format runs the selection check and refuses a result whose InputHash
 * differs from input.Hash. It then writes the rules and the answers, the answers in question order
 * through AnswerText.
 */
namespace RealtorAuto.Core;

using System.Text;
using System.Text.RegularExpressions;

// AI 只能產生回答「建議」：所有事實必須來自本次確認表格，引用的版規必須是原文中
// 連續出現的片段。軟體不會自動填表或送出申請。
public sealed record AiGroupSelection(GroupRuleAdvice[] Rules, GroupAnswerAdvice[] Answers);

public sealed record AiGroupResult(string InputHash, AiGroupSelection Selection, int Remaining);

public static class AiGroupReview
{
    /// <summary>
    /// Validate rejects any mode outside these three, and forces the third for questions that
    /// NeedsPersonalDecision flags.
    /// </summary>
    public static readonly string[] AnswerModes = ["資料回答", "引用版規", "本人確認"];

    /// <summary>
    /// Chinese keywords match anywhere in the text, but English words match only as whole words and
    /// ignore case, so "Do you live nearby?" matches while "alive" does not.
    /// </summary>
    public static bool NeedsPersonalDecision(string question)
        => Regex.IsMatch(question, "同意|承諾|願意|居住|住在|住哪|目前住|經歷|曾經|\\b(?:agree|consent|promise|reside|live|lived|experience)\\b", RegexOptions.IgnoreCase);

    // 保留換行讓 AI 可逐句引用；單段過長時按完整字元切開。
    public static string[] SourceQuotes(string text)
    {
        var segments = new List<string>();
        for (var start = 0; start < text.Length;)
        {
            // Pieces are at most 240 UTF-16 units, stepping back one unit so a surrogate pair is
            // never split.
            var end = Math.Min(start + 240, text.Length);
            if (end < text.Length && char.IsHighSurrogate(text[end - 1])) end--;
            var lineBreak = text.LastIndexOf('\n', end - 1, end - start);
            // A piece is cut at a line break only if it keeps at least 80 characters. For 300
            // characters with a newline at index 100, the first piece is 0..100; with the newline
            // at index 50, the cut stays at 240.
            if (lineBreak >= start + 80) end = lineBreak + 1;
            var quote = text[start..end].Trim();
            // Pieces that are blank after trimming are dropped, so blank lines produce no quote.
            if (quote.Length > 0) segments.Add(quote);
            start = end;
        }
        return [.. segments];
    }

    /// <summary>
    /// Rejects null and overlong values, and whitespace-only values unless empty is allowed. It
    /// also rejects control characters other than tab, newline and carriage return.
    /// </summary>
    static bool Text(string value, int maximum, bool empty = false)
        => value is not null && value.Length <= maximum
            && (empty || !string.IsNullOrWhiteSpace(value))
            && !value.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'));

    public static void Validate(AiGroupInput? input)
    {
        // The address must equal the canonical form rebuilt from its parsed id, trailing slash
        // included. At least rules or one question must be present.
        if (input is null || FacebookUrls.GroupId(input.GroupUrl) is not { } id
            || input.GroupUrl != $"https://www.facebook.com/groups/{id}/"
            || !Text(input.GroupName, 120) || !Text(input.Rules, 16000, empty: true)
            || input.Questions is null || input.Questions.Length > 10
            || input.Questions.Any(q => !Text(q, 500))
            || input.Facts is null || input.Facts.Count > 12
            || input.Facts.Any(f => !Text(f.Key, 60) || !Text(f.Value, 300))
            || string.IsNullOrWhiteSpace(input.Rules) && input.Questions.Length == 0)
            throw new InvalidDataException("請填正確社團網址、名稱，以及版規或最多 10 題問題；確認資料最多 12 項。不要填密碼、驗證碼或銀行資料。");
    }

    public static void Validate(AiGroupSelection? result, AiGroupInput input)
    {
        Validate(input);
        // Null answers count as number 0, so the sorted numbers must be exactly 1..n with no gaps
        // or duplicates. This also makes the question lookups below stay in range.
        if (result is null || result.Rules is null || result.Rules.Length > 12
            || result.Rules.Any(r => r is null || !Text(r.Quote, 400) || !input.Rules.Contains(r.Quote, StringComparison.Ordinal)
                || !Text(r.Note, 200))
            || result.Answers is null || result.Answers.Length != input.Questions.Length
            || !result.Answers.Select(a => a?.Number ?? 0).Order().SequenceEqual(Enumerable.Range(1, input.Questions.Length)))
            throw new InvalidDataException("AI 建議缺少題目或版規原句無法核對，未採用及計入完成次數。");
        foreach (var answer in result.Answers)
        {
            if (!AnswerModes.Contains(answer.Mode) || NeedsPersonalDecision(input.Questions[answer.Number - 1]) && answer.Mode != "本人確認"
                || !Text(answer.Note, 200) || !Text(answer.Quote, 400, empty: true)
                || answer.FactKeys is null || answer.FactKeys.Length > 4 || answer.FactKeys.Distinct().Count() != answer.FactKeys.Length
                || answer.FactKeys.Any(k => !input.Facts.ContainsKey(k))
                || (answer.Mode == "資料回答" ? (answer.FactKeys.Length == 0 || answer.Quote.Length != 0)
                    : answer.Mode == "引用版規" ? (answer.FactKeys.Length != 0 || !Text(answer.Quote, 400) || !input.Rules.Contains(answer.Quote, StringComparison.Ordinal))
                    : answer.FactKeys.Length != 0 || answer.Quote.Length != 0))
                throw new InvalidDataException("AI 回答引用了未確認的資料或版規，未採用及計入完成次數。");
        }
    }

    /// <summary>
    /// Expects an answer that already passed Validate, because Facts[k] throws on an unknown key.
    /// Facts {A: x, B: y} become "A：x；B：y".
    /// </summary>
    public static string AnswerText(GroupAnswerAdvice answer, AiGroupInput input)
        => answer.Mode switch
        {
            "資料回答" => string.Join("；", answer.FactKeys.Select(k => $"{k}：{input.Facts[k]}")),
            "引用版規" => answer.Quote,
            _ => "需要你本人補充資料或確認同意；軟體不代為回答。"
        };

    public static string Format(AiGroupResult result, AiGroupInput input)
    {
        Validate(result.Selection, input);
        // The hash is checked after validation, so a result produced for older text is refused
        // rather than shown.
        if (result.InputHash != input.Hash) throw new InvalidDataException("AI 建議與目前文字不符，請重新整理。");
        var text = new StringBuilder().AppendLine(input.GroupName).AppendLine(input.GroupUrl)
            .AppendLine("以下為建議，請對照 Facebook 目前版規；不會自動填表、同意規則或送出入會申請。");
        text.AppendLine().AppendLine("版規重點");
        if (result.Selection.Rules.Length == 0) text.AppendLine("目前沒有可核對的版規重點，請自行查看社團公告。");
        foreach (var rule in result.Selection.Rules) text.AppendLine("• " + rule.Note).AppendLine("  原文：「" + rule.Quote + "」");
        foreach (var answer in result.Selection.Answers.OrderBy(a => a.Number))
            text.AppendLine().AppendLine($"第 {answer.Number} 題：{input.Questions[answer.Number - 1]}")
                .AppendLine(AnswerText(answer, input)).AppendLine("提示：" + answer.Note);
        return text.ToString();
    }
}
