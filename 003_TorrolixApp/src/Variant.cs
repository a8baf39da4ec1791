using System.Collections.Generic;

namespace Torrolix.App;

/// A named set of color roles (light and dark values) and shape metrics the theme
/// applies to the application resources.
public sealed record Variant(
    string Id, string Label,
    Dictionary<string, (string Light, string Dark)> Roles,
    double BtnRadius, double CardRadius, double NavRadius,
    double RowPad, bool NavFilled, bool LedGlow, string Source);
