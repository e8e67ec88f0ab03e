/*
 * Pairs a settings section title with a factory that builds its controls.
 */
namespace IxreVio;

internal sealed record QuavofenSettingsSection(string Title, Func<Control> CreateControls);
