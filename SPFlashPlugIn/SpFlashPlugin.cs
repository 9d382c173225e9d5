using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace SPFlashPlugIn
{
	/// <summary>
	/// ISpFlashPlugin
	/// </summary>
	public interface ISpFlashPlugin
	{
		event EventHandler<SecurityCodeEventArgs> SecurityCodeRequired;
		List<ProgrammableTarget> ProgrammableTargets { get; }
		void Program(object sender, DoWorkEventArgs e);
		ISPFlashPluginHost Host { get; set; }
		string AssemblyPath { get; set; }
	}

	/// <summary>
	/// The main SPFlash plugin
	/// </summary>
	public abstract class SpFlashPlugin : ISpFlashPlugin
	{
		/// <summary>
		/// SecurityCodeRequired
		/// </summary>
		public event EventHandler<SecurityCodeEventArgs> SecurityCodeRequired;
		private ISPFlashPluginHost _host;

		/// <summary>
		/// Program delegate
		/// </summary>
		/// <param name="sender">Sending object</param>
		/// <param name="e">Do work event argements</param>
		public abstract void Program(object sender, DoWorkEventArgs e);

		/// <summary>
		/// ProgrammableTargets
		/// </summary>
		public abstract List<ProgrammableTarget> ProgrammableTargets { get; }

		/// <summary>
		/// OnSecurityCodeRequired
		/// </summary>
		/// <param name="e"></param>
		protected void OnSecurityCodeRequired(SecurityCodeEventArgs e)
		{
			// Copied to a local so an unsubscribe between the null check and the call cannot leave
			// a null delegate.
			var eventHandler = SecurityCodeRequired;

			if(eventHandler != null)
			{
				eventHandler(this, e);
			}
			else
			{
				// With no subscriber, no code can be supplied, so the request is cancelled instead
				// of left unanswered.
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Provides interface for SPFlashPlugin's to communicate with the host
		/// </summary>
		public ISPFlashPluginHost Host
		{
			get { return _host; }
			set
			{
				// Assigned before Register, so the host already sees this plugin's Host set during
				// registration. A null value throws at Register.
				_host = value;
				_host.Register(this);
			}
		}

		/// <summary>
		/// AssemblyPath
		/// </summary>
		public string AssemblyPath
		{
			get;
			set;
		}

		/// <summary>
		/// Get all the available programming classes in a programming file
		/// </summary>
		/// <param name="host">Plugin host</param>
		/// <param name="fileName">File to load</param>
		/// <returns>Array of programmers</returns>
		public static ISpFlashPlugin[] GetAllProgrammerInstances(ISPFlashPluginHost host, string fileName)
		{
			// Checked first so a missing file surfaces as FileNotFoundException rather than the
			// wrapped InvalidOperationException below.
			if (!File.Exists(fileName))
			{
                Trace.WriteLine("SPFlash : GetAllProgrammerInstances - plugin not found");
				throw new FileNotFoundException(string.Format("SPFlash plugin {0} not found", fileName));
			}

			var programmers = new List<ISpFlashPlugin>();
			try
			{
				Assembly a = Assembly.LoadFile(fileName);
				Type[] types = a.GetTypes();

				foreach (Type t in types)
				{
					var baseType = typeof(ISpFlashPlugin);
					// Only concrete implementers are created. Activator.CreateInstance needs a
					// public parameterless constructor; a failure there or in the Host setter ends
					// up in the general catch.
					if (baseType.IsAssignableFrom(t) && !t.IsAbstract)
					{
                        //This checks to see if SPFlashPlugin is asssignable from the current Type
						ISpFlashPlugin p = (ISpFlashPlugin)Activator.CreateInstance(t);
						p.Host = host;
                        p.AssemblyPath = fileName;
						programmers.Add(p);
					}
				}
			}
			catch (ReflectionTypeLoadException ex)
			{
                // Caught before the general catch because it is more specific. LoaderExceptions
                // are appended since the outer message alone does not name the failing types.
                Trace.WriteLine(string.Format("SPFlash : GetAllProgrammerInstances - Reflection type load error loading SPFlash plugin file - {0}", ex.Message));
				var msg = new StringBuilder(string.Format("Error loading SPFlash plugin file - {0}", ex.Message));
				msg.AppendLine();
				foreach (Exception loaderEx in ex.LoaderExceptions)
				{
					msg.AppendLine(loaderEx.Message);
				}
				throw new InvalidOperationException(msg.ToString());
			}
			catch (Exception ex)
			{
                Trace.WriteLine(string.Format("SPFlash : GetAllProgrammerInstances - General error loading SPFlash plugin file - {0}", ex.Message));
				// Only the message is kept; the original exception is not attached as the inner
				// exception.
				throw new InvalidOperationException(string.Format("Error loading SPFlash plugin file - {0}", ex.Message));
			}

			return programmers.ToArray();
		}

		/// <summary>
		/// Get the programmer for a specific target
		/// The file specified must contain only one programmer, this shortcut method is for 
		/// getting the interface for the one and only programmer in the file
		/// An exception isthrown if there is more than one programming instance in the file
		/// </summary>
		/// <param name="host">Plugin host</param>
		/// <param name="fileName">File to load</param>
		/// <param name="targetName">The target to search for</param>
		/// <returns>Programmer</returns>
		public static ISpFlashPlugin GetProgrammerInstance(ISPFlashPluginHost host, string fileName, string targetName)
		{
			var programmers = GetAllProgrammerInstances(host, fileName);
            if (programmers.Length == 0)
			{
				throw new InvalidOperationException("No programmers are available in the specified programming plug-in");
			}

			// When several programmers list the same target name, the first one loaded keeps it.
			// Lookup is case-sensitive.
			var targets = new Dictionary<string, ISpFlashPlugin>();
			foreach (ISpFlashPlugin p in programmers)
			{
				foreach (ProgrammableTarget t in p.ProgrammableTargets)
				{
					if (!targets.ContainsKey(t.Name))
						targets.Add(t.Name, p);
				}
			}

			if (!targets.ContainsKey(targetName))
			{
                Trace.WriteLine(string.Format("SPFlash : GetProgrammerInstance - The target {0} was not found in the plugin", targetName));
				throw new InvalidOperationException("Target name not found in programming plug-in");
			}

            return targets[targetName];
		}
	}
}
