namespace LookAtThis.Services;

/// <summary>
/// What the last update check found, kept in the config: whether a newer version than the one
/// running was found.
/// </summary>
public enum UpdateState { UpToDate, NewerFound }
