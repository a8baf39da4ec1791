namespace Torrolix.App;

/// <summary>Where the pairing wizard is.</summary>
public enum PairStep { Waiting, Code, Done }
