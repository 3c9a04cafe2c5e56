/*
 * Names the two ways content can be displayed: Contain or FitWidth.
 */
namespace LookAtThis.Models;

public enum DisplayMode { Contain, FitWidth }
