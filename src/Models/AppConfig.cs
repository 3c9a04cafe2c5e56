/*
 * Holds user settings with their defaults, among them language, update checking, gallery row
 * height, video volume and series looping, and declares the HaloStrength levels.
 */
using System.Collections.Generic;
using LookAtThis.Services;

namespace LookAtThis.Models;

public partial class AppConfig
{
    public string Language { get; set; } = "";
    public bool CheckUpdates { get; set; } = true;
    public bool ShellRegistered { get; set; } = false;
    public double GalleryRowHeight { get; set; } = 180;
    public UpdateState? Update { get; set; } = null;
    public double VideoVolume { get; set; } = 0.5;
    public bool SeriesLoops { get; set; } = false;
}

public enum HaloStrength { None, Subtle, Medium, Strong }
