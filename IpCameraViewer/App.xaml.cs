using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Threading.Tasks;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using IpCameraViewer.Properties;
using Monitoring;
using System.CodeDom.Compiler;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System.Net;
using System.Net.Security;

namespace IpCameraViewer
{
	/// <summary>
	/// Interaktionslogik für "App.xaml"
	/// </summary>
	public partial class App : Application
	{
		private static string _instanceId = string.Empty;
		private static readonly CancellationTokenSource _appCancellation = new CancellationTokenSource();
		private static bool _errorDialogVisible;
		private bool _contentLoaded;

		public static CancellationToken AppCancellationToken => _appCancellation.Token;

		protected override void OnExit(ExitEventArgs e)
		{
			CancelApplicationToken();
			Thread.Sleep(500);
			base.OnExit(e);
		}

		public static void CancelApplicationToken()
		{
			_appCancellation.Cancel();
		}

		/// <summary>
		///		Defines a unique instance id
		/// </summary>
		/// <remarks>
		///		Changing the <see cref="InstanceId"/> will require any new player / recorder to be opened again.
		///		Existing players and recorders will continue to work as before.
		/// </remarks>
		public static string InstanceId
		{
			get
			{
				if (string.IsNullOrEmpty(_instanceId))
				{
					if (string.IsNullOrEmpty(Settings.Default.InstanceId)
						|| MediaUtils.Decrypt(Settings.Default.InstanceId, System.Security.Cryptography.DataProtectionScope.CurrentUser).Length != Const.UUID_LENGTH)
					{
						_instanceId = MediaUtils.GenerateUuid(Const.UUID_LENGTH);
						Settings.Default.InstanceId = MediaUtils.Obfuscate(_instanceId, System.Security.Cryptography.DataProtectionScope.CurrentUser);
						Settings.Default.Save();
					}
					else
					{
						_instanceId = MediaUtils.Decrypt(Settings.Default.InstanceId, System.Security.Cryptography.DataProtectionScope.CurrentUser);
					}
				}

				return _instanceId;
			}
			set
			{
				try
				{
					_instanceId = value;
					Settings.Default.InstanceId = MediaUtils.Obfuscate(_instanceId, System.Security.Cryptography.DataProtectionScope.CurrentUser);
					Settings.Default.Save();
				}
				catch (Exception exc)
				{
					Logger.Error(exc);
				}
			}
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			Dispatcher.UnhandledException += OnDispatcherUnhandledException;
			ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

			SetupExceptionHandling();
		}

		private void SetupExceptionHandling()
		{
			AppDomain.CurrentDomain.UnhandledException += (s, e) =>
				LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

			DispatcherUnhandledException += (s, e) =>
			{
				LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
				e.Handled = true;
			};

			TaskScheduler.UnobservedTaskException += (s, e) =>
			{
				LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
				e.SetObserved();
			};
		}

		private void LogUnhandledException(Exception exception, string source)
		{
			string message = $"Unhandled exception ({source})";
			try
			{
				System.Reflection.AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
				message = $"Unhandled exception in {assemblyName.Name} v{assemblyName.Version}: {exception.Message + " / " + exception.StackTrace + " / " + exception.InnerException?.StackTrace}";

				StackTrace stackTrace = new StackTrace(true);
				message += " / calling stack: " + stackTrace.ToString();
			}
			catch (Exception e)
			{
				Logger.Error("Exception in LogUnhandledException: " + e.StackTrace);
			}
			finally
			{
				Logger.Error(message);
			}
		}

		private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
		{
			string msg = string.Format("FirstChanceException event raised in {0}: {1}",
				AppDomain.CurrentDomain.FriendlyName, e.Exception.Message);

			MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);

			Logger.Error(msg);
		}

		/// <summary>
		///		Handles any unhandled exceptions and then displays a specified message.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			bool iniInvalidated = false;

			if (IsShuttingDownOrClosing())
			{
				Logger.Error(e.Exception);
				e.Handled = true;
				return;
			}

			if (e.Exception is ConfigurationException)
			{
				try
				{
					string filename = ((ConfigurationException)e.Exception).Filename;
					File.Delete(filename);

					iniInvalidated = true;
				}
				catch
				{ }
			}

			if (e.Exception is System.Windows.Markup.XamlParseException)
			{
				try
				{
					// if XamlParseException is on Settings.Designer.cs we need to guess
					Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
				}
				catch (ConfigurationException ex)
				{
					try
					{
						string filename = ex.Filename;
						File.Delete(filename);

						iniInvalidated = true;
					}
					catch
					{ }
				}
				catch(Exception ex)
				{
					Logger.Fatal(ex);
				}
			}

			if (e.Exception is OutOfMemoryException || e.Exception is COMException ||
				e.Exception is AccessViolationException || iniInvalidated)
			{
				try
				{
					Process.Start("IpCameraViewer.exe");
				}
				catch (Exception exc)
				{
					Logger.Error(exc);
				}

				try
				{
					Application.Current.Shutdown();
				}
				catch
				{ }
			}
			else
			{
				string msg = string.Format("An unhandled exception occurred: {0}", e.Exception.Message);
				Logger.Error(e.Exception);

				if (!_errorDialogVisible)
				{
					_errorDialogVisible = true;
					try
					{
						try
						{
							MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
						}
						catch (Exception exc)
						{
							Logger.Error(exc);
						}
					}
					finally
					{
						_errorDialogVisible = false;
					}
				}

				e.Handled = true;
			}
		}

		private static bool IsShuttingDownOrClosing()
		{
			try
			{
				var app = Application.Current;
				if (app == null) return true; // keine App → beim Beenden normal

				// Dispatcher zuerst prüfen
				if (app.Dispatcher != null && (app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished))
					return true;

				// MainWindow prüfen (dein bestehendes Flag)
				if (app.MainWindow is MainWindow mw && mw.IsClosing)
					return true;
			}
			catch
			{
				// defensiv: im Zweifel nicht als Absturz behandeln
			}
			return false;
		}

		/// <summary>
		/// InitializeComponent
		/// </summary>
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[System.Diagnostics.DebuggerNonUserCode()]
		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;

			#line 11 "..\..\App.xaml"
			this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);

			#line default
			#line hidden
			System.Uri resourceLocater = new System.Uri("/IpCameraViewer;component/app.xaml", System.UriKind.Relative);

			#line 1 "..\..\App.xaml"
			System.Windows.Application.LoadComponent(this, resourceLocater);

			#line default
			#line hidden
		}

		[System.Diagnostics.DebuggerNonUserCode()]
		[System.STAThreadAttribute()]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public static void Main()
		{
			SplashScreen splash = new SplashScreen("splashscreen.png");
			splash.Show(true);

			var app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
