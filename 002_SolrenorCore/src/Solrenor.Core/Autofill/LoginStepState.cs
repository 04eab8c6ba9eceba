namespace Solrenor.Core.Autofill;

public enum LoginStepState
{
	In = 0,
	Submitted = 1,
	Step = 2,
	Opened = 3,
	Social = 4,
	Rejected = 5,
	NeedsUser = 6,
	Waiting = 7,
}
