namespace LookAtThis.Models;

public enum TransitionKind
{
	None,
	Fade,
	Slide
}

public enum HaloStrength
{
	None,
	Subtle,
	Medium,
	Strong
}

public enum DisplayMode
{
	Contain,
	FitWidth
}

public class AppConfig
{
	public string Language { get; set; } = "";

	public double VideoVolume { get; set; } = 0.5;

	public bool SeriesLoops { get; set; }

	public LookAtThis.Services.UpdateState Update { get; set; }

	/// <summary>
	/// A fresh config uses these defaults, not the enums' zero member None.
	/// </summary>
	public TransitionKind Transition { get; set; } = TransitionKind.Fade;
	public HaloStrength Halo { get; set; } = HaloStrength.Medium;

	public bool CheckUpdates { get; set; } = true;

	// ---- persisted recents / session state ----
	public string LastFolder { get; set; } = "";
	/// <summary>
	/// Starts empty rather than null, so a new config can take favourites without a null check.
	/// </summary>
	public System.Collections.Generic.List<string> Favourites { get; set; } = new();

	public bool ShellRegistered { get; set; }
	public double GalleryRowHeight { get; set; } = 180;
}
