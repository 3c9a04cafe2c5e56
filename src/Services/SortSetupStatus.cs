/*
 * Names the three states a sort setup can report: missing, invalid, ready.
 */
namespace LookAtThis.Services;

public enum SortSetupStatus { Missing, Invalid, Ready }
