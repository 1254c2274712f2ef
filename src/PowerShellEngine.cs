using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace SharePointPerm
{
		public class PowerShellEngine : IDisposable
		{
				#region Fields
				private Dictionary<string, Runspace> _runspaceCache = new Dictionary<string, Runspace>();
				public bool bHadErrors;
				public string strErrMsg = string.Empty;
				#endregion

				~PowerShellEngine()
				{
						Clean();
				}

				#region Public methods
				public Collection<PSObject> ExecuteScriptFile(string scriptFilePath, IEnumerable<object> arguments = null,
						string machineAddress = null)
				{
						return ExecuteScript(File.ReadAllText(scriptFilePath), arguments, machineAddress);
				}

				public Collection<PSObject> ExecuteScript(string script, IEnumerable<object> arguments = null,
						string machineAddress = null)
				{
						Runspace runspace = GetOrCreateRunspace(machineAddress);

						// The runspace is cached, which allows us to re-use the same
						// runspace when running multiple scripts.

						Collection<PSObject> results;

						using (PowerShell powershell = PowerShell.Create())
						{
								powershell.Runspace = runspace;

								// Now add the script we're going to execute.
								powershell.AddScript(script);

								// See if we have arguments and if so add them. This lets us
								// parameterize the execution
								if (arguments != null)
								{
										foreach (object argument in arguments)
										{
												powershell.AddArgument(argument);
										}
								}

								// And now invoke the Runspace. This will run the actual script. 
								results = powershell.Invoke();
						}

						return results;
				}

				public void Dispose()
				{
						Clean();
						GC.SuppressFinalize(this);
				}


				private Runspace GetOrCreateLocalRunspace()
				{
						Runspace runspace = null;
						try
						{
								// First check if we have a runspace cached already for re-use, and
								// if not then create it.
								if (!_runspaceCache.ContainsKey("localhost"))
								{
										runspace = RunspaceFactory.CreateRunspace();
										runspace.Open();
										_runspaceCache.Add("localhost", runspace);
								}
						}
						catch (Exception elocal)
						{
								runspace?.Dispose();
								if (!strErrMsg.Contains(elocal.Message))
										strErrMsg += elocal.Message;
								throw;
						}
						return _runspaceCache["localhost"];
				}

				private Runspace GetOrCreateRunspace(string machineAddress)
				{
						Runspace runspace = null;
						try
						{
								// PowerShell doesn't like empty / null values for machine address. 
								// So assume an empty value is implied to mean "local host", which
								// is typically the case anyway.

								if (string.IsNullOrWhiteSpace(machineAddress))
								{
										return GetOrCreateLocalRunspace();
								}

								machineAddress = machineAddress.ToLowerInvariant();

								// First check if we have a runspace cached already for re-use, and
								// if not then create it.
								if (!_runspaceCache.ContainsKey(machineAddress))
								{
										var connectionInfo = new WSManConnectionInfo()
										{
												ComputerName = machineAddress
										};
										runspace = RunspaceFactory.CreateRunspace(connectionInfo);
										runspace.Open();
										_runspaceCache.Add(machineAddress, runspace);
								}
						}
						catch (Exception e)
						{
								runspace?.Dispose();
								if (!strErrMsg.Contains(e.Message))
										strErrMsg += e.Message;
								throw;
						}

						return _runspaceCache[machineAddress];
				}

				private Runspace GetOrCreateRemoteRunspace(string machineAddress, string UserName, string Pwd)
				{
						Runspace runspace = null;
						try
						{
								// PowerShell doesn't like empty / null values for machine address. 
								// So assume an empty value is implied to mean "local host", which
								// is typically the case anyway.

								if (string.IsNullOrWhiteSpace(machineAddress))
								{
										return GetOrCreateLocalRunspace();
								}

								machineAddress = machineAddress.ToLowerInvariant();

								// First check if we have a runspace cached already for re-use, and
								// if not then create it.
								if (!_runspaceCache.ContainsKey(machineAddress))
								{
										System.Security.SecureString secPasswd = new System.Security.SecureString();
										foreach (char ch in Pwd)
										{
												secPasswd.AppendChar(ch);
										}
										PSCredential credential = new PSCredential(UserName, secPasswd);

										var connectionInfo = new WSManConnectionInfo()
										{
												ComputerName = machineAddress,
												Credential = credential
										};
										runspace = RunspaceFactory.CreateRunspace(connectionInfo);
										runspace.Open();
										_runspaceCache.Add(machineAddress, runspace);
								}
						}
						catch (Exception e)
						{
								runspace?.Dispose();
								if (!strErrMsg.Contains(e.Message))
										strErrMsg += e.Message;
								throw;
						}
						return _runspaceCache[machineAddress];
				}

				public Collection<PSObject> ExecuteScriptRemote(string script, IEnumerable<object> arguments,
						string machineAddress = null, string UserName = null, string Pwd = null)
				{
						try
						{
								Runspace runspace = GetOrCreateRemoteRunspace(machineAddress, UserName, Pwd);

								Collection<PSObject> results;
								using (PowerShell powershell = PowerShell.Create())
								{
										powershell.Runspace = runspace;

										powershell.AddScript(script);

										if (arguments != null)
										{
												foreach (object argument in arguments)
												{
														powershell.AddArgument(argument);
												}
										}

										results = powershell.Invoke();

										bHadErrors = powershell.HadErrors;
										if (powershell.HadErrors)
										{
												if (powershell.Streams.Error.Count > 0)
												{
														var err = powershell.Streams.Error;
														strErrMsg = err[0].ToString();
												}
										}

										return results;
								}
						}
						catch (Exception e)
						{
								bHadErrors = true;
								if (!strErrMsg.Contains(e.Message))
										strErrMsg += e.Message;
						}
						return new Collection<PSObject>();
				}
				#endregion
				private void Clean()
				{
						try
						{
								// Dispose of the runspaces.
								foreach (var runspace in _runspaceCache)
								{
										runspace.Value.Dispose();
								}

								_runspaceCache.Clear();
						}
						catch (Exception e)
						{
								if (!strErrMsg.Contains(e.Message))
										strErrMsg += e.Message;
						}
				}
		}
}
