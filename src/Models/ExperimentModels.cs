/*
 * Two immutable display models hold knockout and dependency results and derive their label strings
 * on each read.
 */
namespace JalveLia.Models;

/// One variable's contribution across in-model knockout experiments.
public class KnockoutItem(string name, int knockouts, double meanDrop, double maxDrop)
{
    public string Name { get; } = name;
    public int Knockouts { get; } = knockouts;
    public double MeanDrop { get; } = meanDrop;
    public double MaxDrop { get; } = maxDrop;
    public string MeanDropText => $"+{MeanDrop:0.0} MFAE penalty";
    public string MaxDropText => $"max +{MaxDrop:0.0}";
    /// <summary>
    /// Zero or negative counts read "not knocked out"; otherwise e.g. 2 knockouts, mean 1.24 gives
    /// "2 model knockouts · +1.2 MFAE penalty".
    /// </summary>
    public string Meta => Knockouts <= 0
        ? "not knocked out"
        : $"{Knockouts} model {(Knockouts == 1 ? "knockout" : "knockouts")} · {MeanDropText}";
}

/// An out-of-model dependency check — removing a variable from the Kernel.
public class DependencyItem(string name, double oldErr, double newErr, string status)
{
    public string Name { get; } = name;
    public double Delta => newErr - oldErr;
    /// <summary>
    /// Positive deltas get an explicit plus, e.g. old 10, new 12.5 gives "+2.5".
    /// </summary>
    public string DeltaText => $"{Delta:+#,0.0;-#,0.0;0.0}";
    public string OldText => $"{oldErr:0.0}";
    public string NewText => $"{newErr:0.0}";
    public string Status { get; } = status;
    /// <summary>
    /// Only the exact status "would yield NaN" maps to "removal invalid"; any other value falls to
    /// the generic label.
    /// </summary>
    public string Meta => Status switch
    {
        "would yield NaN" => "removal invalid",
        _ => "out-of-model dependency check",
    };
}
