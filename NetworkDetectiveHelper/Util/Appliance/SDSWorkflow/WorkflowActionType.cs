/*
 * Names workflow action kinds; None is 0, the default for unset values.
 */
namespace NetworkDetectiveHelper.Util.Appliance.SDSWorkflow
{
	public enum WorkflowActionType
	{
		None,
		Tech,
		EndUser,
		CreateTicket
	}
}
