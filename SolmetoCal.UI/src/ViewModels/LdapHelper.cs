/*
 * Decides whether the application runs in authenticated mode by checking that the configured LDAP
 * server accepts an anonymous bind. The first answer is cached in a static field for all later
 * calls.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;
using SolmetoCal.DataModel;

namespace SolmetoCal.UI.ViewModels;

public static class LdapHelper
{
	private static bool? _isAuthMode;

	private static Task<bool> IsLdapUriAvailable(string ldapUri)
	{
		if (ldapUri.StartsWith("LDAP://"))
		{
			ldapUri = ldapUri.Substring(7);
		}
		try
		{
			using LdapConnection ldapConnection = new LdapConnection(ldapUri);
			ldapConnection.Timeout = TimeSpan.FromSeconds(5.0);
			ldapConnection.AuthType = AuthType.Anonymous;
			ldapConnection.Bind();
			return Task.FromResult(result: true);
		}
		catch (Exception)
		{
			return Task.FromResult(result: false);
		}
	}

	public static async Task<bool> IsAuthMode()
	{
		if (_isAuthMode.HasValue)
		{
			return _isAuthMode.Value;
		}
		bool result = await IsLdapUriAvailable(RunningConfigManager.Config.SystemParameters.Software.LdapUri.Value);
		_isAuthMode = result;
		return _isAuthMode.Value;
	}
}
