/*
 * Enums for decisions, screen-time and app-limit modes, and app verdicts, each member given an
 * explicit number.
 */
namespace DorsaRio;

public enum DecisionReason
{
	None = 0,
	CapReached = 1,
	OutsideWindow = 2,
	NoCapToday = 3,
	ManuallyLocked = 4
}

public enum ScreenTimeMode
{
	Daily = 0,
	Window = 1,
	PerDay = 2
}

public enum AppLimitMode
{
	Block = 0,
	Daily = 1
}

public enum AppVerdictReason
{
	None = 0,
	AppBlocked = 1,
	AppBudgetSpent = 2
}
