/*
 * Runs registered EventHandler callbacks when the application domain unloads or the process exits.
 * The static constructor creates the lock first and then the single instance. That instance's
 * constructor subscribes one handler to both events. AddHandler pushes callbacks under the lock,
 * and SingletonDomainUnload invokes them under the same lock, newest first, because a Stack
 * enumerates from its top.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace ShutdownSupport
{
	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// Shared by AddHandler and SingletonDomainUnload so a push cannot interleave with the
		/// shutdown walk over the stack.
		/// </summary>
		private static object @lock;

		internal static ModuleUninitializer _ModuleUninitializer;

		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool flag = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				// The flag becomes true only once the lock is held, so the finally releases only a
				// lock that was actually taken.
				Monitor.Enter(@lock, ref flag);
				// Prepares the callback ahead of time so it can later run inside the constrained
				// region at unload.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(@lock);
				}
			}
		}
		[SecurityCritical]
		static ModuleUninitializer()
		{
			ModuleUninitializer.@lock = new object();
			ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
		}


		[SecuritySafeCritical]
		private ModuleUninitializer() : base()
		{
			EventHandler eventHandler = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += eventHandler;
			AppDomain.CurrentDomain.ProcessExit += eventHandler;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			IEnumerator enumerator;
			bool flag = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref flag);
				// Handlers are enumerated, not popped, so they remain on the stack after they run.
				enumerator = GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current).Invoke(source, arguments);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(@lock);
				}
			}
		}
	}	
}
