namespace Torrolix.App;

/// <summary>
/// What happened to one click of a fix button. Kept distinct from the strings the button shows,
/// so a future state (a restart pending, an optional item) changes a switch rather than
/// comparing words.
/// </summary>
public enum Result { Done, Cancelled, Refused, Failed, Info }
