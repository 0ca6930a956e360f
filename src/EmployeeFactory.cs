namespace OldMarketAutomation
{
    /// <summary>
    /// Ids of the modded employees, as injected by ModEmployees.
    /// </summary>
    public static class EmployeeFactory
    {
        public const long FeederId = ModEmployees.FeederId;
        public const long GrowerId = ModEmployees.GrowerId;
        public const long OrchardId = ModEmployees.OrchardId;
        public const long FisherId = ModEmployees.FisherId;
    }
}
