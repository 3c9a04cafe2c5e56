/*
 * Extends the config with the viewer's transition and halo settings and a list of favourite
 * strings.
 */
namespace LookAtThis.Models;

public enum TransitionKind
{
	None,
	Fade,
	Slide
}

public partial class AppConfig
{
	public TransitionKind Transition { get; set; } = TransitionKind.Fade;
	public HaloStrength Halo { get; set; } = HaloStrength.Medium;

	// ---- persisted recents / session state ----
	public string LastFolder { get; set; } = "";
	/// <summary>
	/// Starts as an empty list rather than null.
	/// </summary>
	public System.Collections.Generic.List<string> Favourites { get; set; } = new();
}
