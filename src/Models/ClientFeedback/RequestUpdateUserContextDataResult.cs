/*
 * Four outcomes, with implicit values 0 through 3 in declaration order.
 */
namespace ZenveLin.Models.ClientFeedback;

public enum RequestUpdateUserContextDataResult
{
	Cancelled,
	UpdateRequested,
	AlreadyUpdated,
	Failure
}
