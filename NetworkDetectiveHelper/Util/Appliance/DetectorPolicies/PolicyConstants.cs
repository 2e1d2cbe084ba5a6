/*
 * Defines two policy enums whose members are numbered by position from 0, since none has an
 * explicit value. The second repeats the first one's 23 names in the same order, so those names
 * share the values 0 to 22 in both. It then appends sixteen more, numbered 23 to 38. A cast
 * through int between the two enums therefore keeps the same name only for values below 23.
 */
using System;

namespace NetworkDetectiveHelper.Util.Appliance.DetectorPolicies
{
	[Serializable()]
	public enum DetectorPolicyType
	{
		/// <summary>
		/// Inserting or reordering a member here shifts the number of every member after it, so the
		/// two enums stop lining up.
		/// </summary>
		AuthorizeNewDevicesAddToRestrictedNetworks,
		ChangesOnLockedDownComputersStrictlyControlled,
		DetectNetworkChangesToInternalNetworks,
		DetectNetworkChangesToInternalWirelessNetworks,
		InstallCriticalPatchesForDmzComputersWithin30Days,
		InstallCriticalPatchesForNetworkComputersWithin30Days,
		InvestigateSuspiciousLogonsByUser,
		InvestigateSuspiciousLogonsToComputer,
		OnlyAuthorizedWirelessNetworks,
		OnlyConnectToAuthorizedPrinters,
		RemediateHighSeverityInternalVulnerabilities,
		RemediateMediumSeverityInternalVulnerabilities,
		RestrictAccessToAccountingComputers,
		RestrictAccessToAdminOnlyRestrictedComputersToITAdministrators,
		RestrictAccessToBusinessOwnerComputers,
		RestrictAccessToComputersContainingEphiToAuthorizedUsers,
		RestrictAccessToSystemsInCdeToAuthorizedUsers,
		RestrictInternetAccessForComputers,
		RestrictITAdministrativeAccessToMinimumNecessary,
		RestrictUsersNotAuthorizedToLogIntoMultipleComputers,
		StrictlyControlNewLocalAdministrators,
		StrictlyControlNewUsersToDomain,
		UsersShouldOnlyAccessAuthorizedSystem
	}

	/// <summary>
	/// New members appended at the end get the next free number, 39, and leave every existing value
	/// unchanged.
	/// </summary>
	public enum DetectorPolicyTypeEx
	{
		AuthorizeNewDevicesAddToRestrictedNetworks,
		ChangesOnLockedDownComputersStrictlyControlled,
		DetectNetworkChangesToInternalNetworks,
		DetectNetworkChangesToInternalWirelessNetworks,
		InstallCriticalPatchesForDmzComputersWithin30Days,
		InstallCriticalPatchesForNetworkComputersWithin30Days,
		InvestigateSuspiciousLogonsByUser,
		InvestigateSuspiciousLogonsToComputer,
		OnlyAuthorizedWirelessNetworks,
		OnlyConnectToAuthorizedPrinters,
		RemediateHighSeverityInternalVulnerabilities,
		RemediateMediumSeverityInternalVulnerabilities,
		RestrictAccessToAccountingComputers,
		RestrictAccessToAdminOnlyRestrictedComputersToITAdministrators,
		RestrictAccessToBusinessOwnerComputers,
		RestrictAccessToComputersContainingEphiToAuthorizedUsers,
		RestrictAccessToSystemsInCdeToAuthorizedUsers,
		RestrictInternetAccessForComputers,
		RestrictITAdministrativeAccessToMinimumNecessary,
		RestrictUsersNotAuthorizedToLogIntoMultipleComputers,
		StrictlyControlNewLocalAdministrators,
		StrictlyControlNewUsersToDomain,
		UsersShouldOnlyAccessAuthorizedSystem,
		/// <summary>
		/// First member beyond the shared list, so it has value 23 here and no counterpart in
		/// DetectorPolicyType.
		/// </summary>
		StrictlyControlClearingOfEventLogs,
		StrictlyControlUsersRemovedFromDomain,
		EnableScreenLockOnSensitiveComputer,
		EnableScreenLockForSensitiveUser,
		StrictlyControlDnsOnLockedDownNetworks,
		StrictlyControlChangesToGpo,
		StrictlyControlChangesToDefaultGpo,
		OnlyStorePiiOnSensitiveComputer,
		StrictlyControlNewUserProfiles,
		OnlyStoreEphiOnDesignatedSystems,
		OnlyStoreCardholderDataOnDesignatedSystems,
		ABDSScan,
		UnitrendsBackupAllWindowsServers,
		UnitrendsBackupAllHyperVServers,
		UnitrendsBackupAllVMwareServers,
		/// <summary>
		/// Last member, value 38; the trailing comma is allowed and changes nothing.
		/// </summary>
		UnitrendsBackupFailed,
	}
}
