/*
 * The add-in's start: the host hands over its application object in OnConnection, and the add-in
 * sets up logging, translations and the office managers, and hooks the host's BeforeLogout event.
 */
using System;
using Extensibility;
using Nordalix.MicrosoftOffice.Interfaces;
using Nordalix.MicrosoftOffice.OfficeApplications;

namespace Nordalix.MicrosoftOffice
{
	public partial class Addin
	{
		void IDTExtensibility2.OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
		{
			_mApplication = (Lime.Application) Application;

			_mDefaultLogger = new Logger(_mApplication);
			Logger.SetDefaultLogger(_mDefaultLogger);
			_mDefaultLogger.HookDomain();
			_mDefaultLogger.Log($"Event: OnConnection ({ConnectMode})");

			Localization.Initialize(_mApplication);

			_mOfficeManagers = new IOfficeApplication[] { new PowerPointManager() };

			_mApplication.BeforeLogout += _mApplication_BeforeLogout;
		}
	}
}
