namespace OldMarketAutomation
{
    /// <summary>The kinds of automation worker; each modded employee runs one of them.</summary>
    public enum WorkerKind { Grower, Feeder, Orchard, Fisher, Rancher, Farmer, Collector }
}
