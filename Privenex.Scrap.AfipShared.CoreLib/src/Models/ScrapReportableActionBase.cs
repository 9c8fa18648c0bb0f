/*
 * Base state for a reportable scrap action: NextAction starts as Try, while ResultMessage and
 * LastAttempt stay null until assigned.
 */
using System;

namespace Privenex.Scrap.AfipShared.CoreLib.Models
{
    public class ScrapReportableActionBase
    {
        public AfipScrapNextAction NextAction { get; set; } = AfipScrapNextAction.Try;
        public string ResultMessage { get; set; }
        public DateTime? LastAttempt { get; set; }
    }
}
