/*
 * Suggests which journal entries match bank statement lines, and builds keys for spotting
 * duplicate statement lines. ScoreMatch rejects any candidate whose amount or date falls outside
 * tolerance. It scores the rest by date distance, plus bonuses when the reference and description
 * text line up. SuggestBestMatch keeps the top scorer for one line. SuggestGreedyMatches walks the
 * statement lines in order and removes each claimed journal entry, so no entry is suggested twice.
 */
using System.Collections.Generic;
using System.Linq;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class BankReconciliationMatcher
{
    /// <summary>
    /// Amounts must differ by less than half a cent to match.
    /// </summary>
    private const decimal AmountTolerance = 0.005m;

    public BankReconciliationMatchSuggestionDto? SuggestBestMatch(
        DateTime statementDate,
        decimal statementAmount,
        string? statementReference,
        string? statementDescription,
        IReadOnlyList<BankReconciliationJournalCandidateDto> candidates,
        int toleranceDays)
    {
        // A tie on score goes to the candidate closer in date, and a full tie keeps the earlier
        // candidate. StatementLineId stays empty here and is filled in by SuggestGreedyMatches.
        BankReconciliationMatchSuggestionDto? best = null;

        foreach (var candidate in candidates)
        {
            var score = ScoreMatch(
                statementDate,
                statementAmount,
                statementReference,
                statementDescription,
                candidate,
                toleranceDays,
                out var daysDifference);

            // A negative score means the candidate is rejected, either by a tolerance check or
            // because date penalties outweighed the bonuses.
            if (score < 0)
            {
                continue;
            }

            if (best is null
                || score > best.ConfidenceScore
                || (score == best.ConfidenceScore && daysDifference < best.DaysDifference))
            {
                best = new BankReconciliationMatchSuggestionDto(
                    Guid.Empty,
                    candidate.JournalEntryId,
                    daysDifference,
                    score,
                    candidate.Reference);
            }
        }

        return best;
    }

    public IReadOnlyList<(Guid StatementLineId, BankReconciliationMatchSuggestionDto Suggestion)> SuggestGreedyMatches(
        IReadOnlyList<(Guid StatementLineId, DateTime StatementDate, decimal Amount, string? Reference, string? Description)> statementLines,
        IReadOnlyList<BankReconciliationJournalCandidateDto> journalCandidates,
        int toleranceDays)
    {
        // Works on a copy of the candidates. Earlier statement lines get first pick, so input
        // order affects the result.
        var remaining = journalCandidates.ToList();
        var results = new List<(Guid, BankReconciliationMatchSuggestionDto)>();

        foreach (var line in statementLines)
        {
            var suggestion = SuggestBestMatch(
                line.StatementDate,
                line.Amount,
                line.Reference,
                line.Description,
                remaining,
                toleranceDays);

            if (suggestion is null)
            {
                continue;
            }

            results.Add((line.StatementLineId, suggestion with { StatementLineId = line.StatementLineId }));
            // Removes the claimed journal entry so later statement lines cannot be matched to it.
            remaining.RemoveAll(x => x.JournalEntryId == suggestion.JournalEntryId);
        }

        return results;
    }

    public static string BuildDuplicateKey(
        DateTime statementDate,
        decimal amount,
        string? description,
        string? reference)
    {
        // The key compares dates to the day, amounts to two decimals (12.5 becomes 12.50), and
        // text without regard to case or surrounding spaces.
        var normalizedDescription = (description ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedReference = (reference ?? string.Empty).Trim().ToLowerInvariant();

        return $"{statementDate:yyyy-MM-dd}|{amount:0.00}|{normalizedDescription}|{normalizedReference}";
    }

    private static int ScoreMatch(
        DateTime statementDate,
        decimal statementAmount,
        string? statementReference,
        string? statementDescription,
        BankReconciliationJournalCandidateDto candidate,
        int toleranceDays,
        out int daysDifference)
    {
        // The difference is counted in whole calendar days, ignoring time of day.
        daysDifference = Math.Abs((candidate.EntryDate.Date - statementDate.Date).Days);
        if (Math.Abs(statementAmount - candidate.Amount) >= AmountTolerance)
        {
            return -1;
        }

        // A negative tolerance acts as zero, allowing only same-day matches.
        if (daysDifference > Math.Max(0, toleranceDays))
        {
            return -1;
        }

        var score = 100;
        // Each day apart costs 12 points. Two days off with a matching reference scores 100 - 24 +
        // 25 = 101. With no bonuses, nine days off gives -8, and the caller drops that candidate.
        score -= daysDifference * 12;

        if (ReferencesAlign(statementReference, candidate.Reference, candidate.Description))
        {
            score += 25;
        }

        if (DescriptionsAlign(statementDescription, candidate.Description))
        {
            score += 10;
        }

        return score;
    }

    private static bool ReferencesAlign(string? statementReference, string? journalReference, string? journalDescription)
    {
        var left = NormalizeToken(statementReference);
        if (left.Length == 0)
        {
            return false;
        }

        var right = NormalizeToken(journalReference);
        var description = NormalizeToken(journalDescription);

        // Matches when the statement reference appears in the journal reference or description, or
        // when the journal reference appears in it. The length check matters because every string
        // contains an empty one.
        return right.Contains(left, StringComparison.OrdinalIgnoreCase)
               || description.Contains(left, StringComparison.OrdinalIgnoreCase)
               || (right.Length > 0 && left.Contains(right, StringComparison.OrdinalIgnoreCase));
    }

    private static bool DescriptionsAlign(string? statementDescription, string? journalDescription)
    {
        var left = NormalizeToken(statementDescription);
        var right = NormalizeToken(journalDescription);

        // Text shorter than four characters after trimming never earns the description bonus.
        if (left.Length < 4 || right.Length < 4)
        {
            return false;
        }

        return left.Contains(right, StringComparison.OrdinalIgnoreCase)
               || right.Contains(left, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims only; case is ignored by the OrdinalIgnoreCase comparisons at the call sites.
    /// </summary>
    private static string NormalizeToken(string? value) =>
        (value ?? string.Empty).Trim();
}
