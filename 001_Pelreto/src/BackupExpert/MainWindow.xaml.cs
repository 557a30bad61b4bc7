#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;

using Pelreto.BackupExpert.Data;
using Pelreto.Shared;

using syswf = System.Windows.Forms;


namespace Pelreto.BackupExpert;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow: Pages.BakExWindow
	{
	private const string
		prop_WindowWidth = "WindowWidth",
		prop_WindowHeight = "WindowHeight",
		prop_WindowState = "WindowState";


	/// <exclude />
	public MainWindow()
		{
		InitializeComponent();
		InitializeBakExWnd();

		actionSaveSettings = SaveSettingsTaskProc;
		settings = App.AppSettLocal;

		// When starting minimized, size and state are applied on the first show through
		// Window_IsVisibleChanged instead, so isFirstShow stays true here.
		if(((App)Application.Current).startMinimized)
			{
			//^ this window is loaded minimized later

			this.ShowInTaskbar = false;
			this.WindowState = WindowState.Minimized;
			}
		else
			{
			//^ this window is loaded in normal state

			ApplySizeAndState();
			isFirstShow = false;
			}
		}

	/// <exclude />
	private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		var app = (App)Application.Current;

		if(app.startMinimized)
			{
			//^ this window starts in minimized state

			this.Visibility = Visibility.Hidden;

			app.startMinimized = false;

			// The window stays hidden only if a tray icon exists to bring it back; otherwise it is
			// made visible again.
			if(!_ShowSysTrayAgent(null, true))
				{
				//^ the sys tray icon couldn't be created

				//~ restore the window as if it has not been started minimized

				this.ShowInTaskbar = true;
				this.Visibility = Visibility.Visible;
				}
			}

		// The hook receives the 0x8001 and 0x8002 messages handled by WndProc; the handle is given
		// to App so those messages can reach this window.
		var argsHwnd = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
		argsHwnd.AddHook(new HwndSourceHook(WndProc));
		app.SetHwnd(argsHwnd.Handle);

		mainFrame.NavigationService.Navigate(new Pages.PageLogin());

		SizeChanged += MainWindow_SizeChanged;
		StateChanged += MainWindow_StateChanged;

		this.ShowInTaskbar = true;
		this.IsVisibleChanged += Window_IsVisibleChanged;
		//~ (call before calling `MainWindow_StateChanged` does)

		MainWindow_StateChanged(null, null);
		}

	/// <exclude />
	private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
		if(this.IsVisible && isFirstShow)
			{
			isFirstShow = false;
			ApplySizeAndState();
			}
		}

	private void ApplySizeAndState()
		{
		try
			{
			int width = settings.TryReadProperty(prop_WindowWidth, 0);
			int height = settings.TryReadProperty(prop_WindowHeight, 0);
			int state = settings.TryReadProperty(prop_WindowState, 0);

			// A zero or negative stored size means nothing was saved yet, so the window keeps its
			// default size and state.
			if(width <= 0 || height <= 0)
				return;

			try
				{
				this.BeginInit();

				this.Width = width;
				this.Height = height;

				var wndState = (WindowState)state;

				// Minimized is never restored from settings, so a restart cannot reopen the window
				// invisible in the taskbar.
				if(wndState == WindowState.Normal || wndState == WindowState.Maximized)
					this.WindowState = wndState;
				}
			finally
				{ this.EndInit(); }
			}
		catch(Exception e)
			{
			if( Util.DoesInterpretedExceptionHaveToBeReThrown(ref e) )
				throw;
			}
		}

	/// <exclude />
	private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		// Only a visible window in Normal state records its size, so maximized or minimized bounds
		// never overwrite the restorable size.
		if(this.WindowState != WindowState.Normal || this.Visibility != Visibility.Visible)
			return;

		msLastResize = Environment.TickCount;

		// Width and height are rounded to the nearest whole pixel before being stored, so 800.6
		// becomes 801; "checked" throws rather than wrapping if the size exceeds int range.
		settings.WriteProperty(prop_WindowWidth, checked( (int)(e.NewSize.Width + 0.5) ));
		settings.WriteProperty(prop_WindowHeight, checked( (int)(e.NewSize.Height + 0.5) ));

		if(actionSaveSettings != null)
			{
			// At most one save task runs at a time; while one is pending, further resizes only
			// refresh msLastResize and the stored size.
			if(taskSaveSettings == null || taskSaveSettings.IsCompleted)
				{
				taskSaveSettings = Task.Run(actionSaveSettings);
				}

			if(taskSaveSettings == null || taskSaveSettings.IsCompleted)
				{
				taskSaveSettings = Task.Run(actionSaveSettings);
				}
			}
		}

	/// <exclude />
	private void MainWindow_StateChanged(object sender, EventArgs e)
		{
		if(this.Visibility != Visibility.Visible)
			return;

		var wndState = this.WindowState;

		if(wndState == WindowState.Normal || wndState == WindowState.Maximized)
			settings.WriteProperty(prop_WindowState, (int)wndState, immediate: true);
		}

	/// <exclude />
	private void Window_Closing(object sender, CancelEventArgs e)
		{
		if(isInClosing || isClosingConfirmed || this.mainFrame == null)
			{
			//~ the app is already closing or closing is unnecessary

			return;
			}

		if(mainFrame.Content is not Pages.BakExPage csPage)
			{
			//~ no desire to close the window

			return;
			}


		// Closing is always cancelled first and decided asynchronously, because OnLeave may show a
		// modal dialog, which cannot run inside the Closing handler.
		e.Cancel = true;
		isInClosing = true;


		try
			{
			UiUtil.SafeGetDispatcher(this)
				.InvokeAsync( delegate
					{
					try
						{
						// When OnLeave returns false the window stays open and the flags are
						// cleared, so the next close is decided again.
						if(csPage.OnLeave()) //< may be slow or show modal dialog
							{
							UiUtil.SafeGetDispatcher(this)
								.InvokeAsync( () =>
									{
									try
										{
										var syncSettings = csPage.SettingsOriginal;

										// The app really exits when asked to force, when there are
										// no settings, when hiding to the tray is off, or when no
										// tray icon exists to restore the window.
										if(forceClosing || syncSettings == null || ! syncSettings.MoveToSysTrayOnClose || systrayAgent == null)
											{
											//^ it's necessary to close the app

											isClosingConfirmed = true;
											forceClosing = true;

											// isClosingConfirmed is set before closing so the
											// re-entrant Closing event returns early instead of
											// cancelling again.
											CloseMainWindow();
											return;
											}

										//^ it's necessary to hide the window
										//~ (instead of closing it)

										this.Visibility = Visibility.Hidden;
										}
									finally
										{
										isClosingConfirmed = false;
										isInClosing = false;
										forceClosing = false;
										}
									},
									DispatcherPriority.Normal );
							}
						else
							{
							isInClosing = false;
							forceClosing = false;
							}
						}
					catch(Exception)
						{
						//^ (reset to recover from error)

						isClosingConfirmed = false;
						isInClosing = false;
						forceClosing = false;

						throw;
						}
					},
					DispatcherPriority.Normal );
			}
		catch(Exception)
			{
			//^ (reset to recover from error)

			isClosingConfirmed = false;
			isInClosing = false;
			forceClosing = false;

			throw;
			}
		}

	/// <exclude />
	private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
		isUnloaded = true;
		Pages.BakExPage.OnFrameNavigated(null); //< ...try to flush command event register notifications
		}

	/// <exclude />
	private void Window_Closed(object sender, EventArgs e)
		{
		Util.SafeDispose(ref systrayAgent);
		Pages.BakExPage.OnFrameNavigated(null); //< ...try to flush command event register notifications
		}

	/// <exclude />
	private void MainFrame_Navigating(object sender, NavigatingCancelEventArgs e)
		{
		var mode = e.NavigationMode;

		// Only new navigations are allowed, so history commands can never bring back an earlier
		// page.
		if(mode == NavigationMode.Back || mode == NavigationMode.Forward || mode == NavigationMode.Refresh)
			e.Cancel = true;
		}

	/// <exclude />
	private void MainFrame_Navigated(object sender, NavigationEventArgs e)
		{
		Pages.BakExPage.OnFrameNavigated(e);

		//^ after navigating the pages may be anywhere in the Back stack

		while(mainFrame.CanGoBack)
			mainFrame.RemoveBackEntry();
		}

	/// <exclude />
	private void MainFrame_Unloaded(object sender, RoutedEventArgs e)
		{
		isUnloaded = true;
		Pages.BakExPage.OnFrameNavigated(null); //< ...try to flush command event register notifications
		}
	//
	static nint WndProc(nint hwnd, int iMsg, nint wParam, nint lParam, ref bool handled)
		{
		switch(iMsg)
			{
			case 0x8001:
				{
				handled = true;

				// WndProc is static, so the main window is looked up through Application.Current.
				var mainWnd = Application.Current?.MainWindow;
				var winMainWnd = mainWnd as MainWindow;

				if(winMainWnd != null)
					winMainWnd.ShowMainWindow(null, null);
				else if(mainWnd != null)
					mainWnd.Visibility = Visibility.Visible;
				}
			break;

			// ---

			case 0x8002:
				{
				// The shared task starts only in a non-elevated process; when elevated, handled
				// stays false.
				if(Win32.IsUserElevated(true))
					break; //< is already running elevated


				handled = true;


				var app = Application.Current as App;

				if(app != null)
					{
					var settings = (( app.MainWindow as MainWindow )?.mainFrame.Content as Pages.BakExPage)?.SettingsOriginal;
					var taskUid = app.GetSharedTaskUid();
					BackupTask? task = null;
					
					if(settings != null)
						{
						if(settings.TasksByUid.TryGetValue(taskUid, out task))
							TaskManagement.TaskManager.StartTask(task.InternalId, true, 0);
						}
					}
				}
			break;
			}


		//^ (don't let the system to process args messages)
		return default;
		}


	private volatile bool isFirstShow = true;

	private readonly AppLocalSettings settings;

	private readonly Action actionSaveSettings;
	private Task? taskSaveSettings;
	private volatile int msLastResize;
	private volatile bool isInClosing;
	private volatile bool isClosingConfirmed;
	private volatile bool forceClosing;
	private volatile bool isUnloaded;


	/// <summary>
	/// Runs on a pool thread, polling every 100 ms until no resize has happened for at least one
	/// second or the window is unloaded, then saves once.
	/// </summary>
	private void SaveSettingsTaskProc()
		{
		// wait for "resizing is (probably) completed"

		while(true)
			{
			Thread.Sleep(100);

			if(isUnloaded)
				break;

			// The unsigned difference of tick counts stays correct across the wrap of
			// Environment.TickCount, so 1000 ms of quiet is detected even at the rollover.
			if( unchecked((uint)(Environment.TickCount - msLastResize)) >= 1000u )
				{
				// The save is posted to the UI dispatcher and checked again against isUnloaded
				// there, because the window may unload between this check and the dispatch.
				UiUtil.SafeGetDispatcher(this).InvokeAsync( delegate
					{
					if(!isUnloaded)
						settings.Save(forceSave: true);
					} );

				break;
				}
			}
		}


	private syswf::NotifyIcon? systrayAgent;

	private syswf::NotifyIcon? BuildSysTrayAgent()
		{
		var systrayAgent = new syswf::NotifyIcon();

		systrayAgent.Icon = Properties.Resources.AppIco;
		systrayAgent.Visible = true;
		systrayAgent.Text = "SoldaVex Server (32 bit)";
		systrayAgent.DoubleClick += ShowMainWindow;

		// An icon without an image is discarded, so callers see null and fall back to a normal
		// window.
		if(systrayAgent.Icon == null)
			{
			Util.SafeDispose(ref systrayAgent);
			systrayAgent = null;
			}

		return systrayAgent;
		}

	/// <summary>Shows a "sys tray icon" if it is enabled in the "app state" data
	/// (in some circumstances additional configuration of the app may be required).</summary>
	/// <param name="forceReCreate">Can be specified {true} to force the app to create its 
	/// "sys tray icon" device context event if one is created already.</param>
	internal void ShowSysTrayAgent(Settings? settings, bool forceReCreate)
		{
		var appDisp = UiUtil.SafeGetDispatcher(this);

		if(appDisp.Thread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId)
			_ShowSysTrayAgent(settings, forceReCreate);
		else
			appDisp.InvokeAsync( () => _ShowSysTrayAgent(settings, forceReCreate), System.Windows.Threading.DispatcherPriority.Normal);
		}

	private bool _ShowSysTrayAgent(Settings? settings, bool forceReCreate)
		{
		// An existing icon is kept unless recreation is forced; returning false here makes
		// Window_Loaded treat the icon as unavailable.
		if(settings == null || settings.MoveToSysTrayOnClose)
			{
			if(!forceReCreate && this.systrayAgent != null)
				return false;
			}


		// hide the "sys tray icon" if it's already shown

		Util.SafeDispose(ref this.systrayAgent);


		// With forceReCreate the icon is rebuilt even if the settings disable the tray.
		if( (settings == null || settings.MoveToSysTrayOnClose) || forceReCreate )
			{
			this.systrayAgent = BuildSysTrayAgent();
			_UpdateSysTrayMenu(settings);
			}


		return this.systrayAgent != null;
		}

	internal void UpdateSysTrayMenu(Settings? settings)
		{
		if(this.systrayAgent != null)
			{
			UiUtil.SafeGetDispatcher(this)
				.InvokeAsync( () => _UpdateSysTrayMenu(settings), System.Windows.Threading.DispatcherPriority.Normal);
			}
		}

	private void _UpdateSysTrayMenu(Settings? settings)
		{
		if(this.systrayAgent == null)
			return;


		// The old menu is detached before disposal so the icon never points to a disposed menu;
		// its items are copied out and cleared first so they can be disposed one by one.
		syswf::ContextMenuStrip? menu = this.systrayAgent.ContextMenuStrip;

		this.systrayAgent.ContextMenuStrip = BuildContextMenuItems(settings);

		if(menu == null)
			return;

		var oldItemSet = new List<syswf::ToolStripItem>(menu.Items.Count);

		// (nullable)
		foreach(syswf::ToolStripItem? menuItem in menu.Items)
			{
			oldItemSet.Add(menuItem!);
			}

		menu.Items.Clear();

		Util.VerySafeDispose(ref menu);

		for(int i = 0; i < oldItemSet.Count; ++i)
			{
			syswf::ToolStripItem oldItem_i = oldItemSet[i];

			Util.VerySafeDispose(ref oldItem_i);
			}
		}

	/// <summary>Shows a task notification in the balloon of the "sys tray icon" (nothing when
	/// there is no text); with no icon, one is created first, forced.</summary>
	internal void ShowSysTrayBalloon(string text, bool success)
		{
		if(this.systrayAgent == null && !string.IsNullOrEmpty(text))
			_ShowSysTrayAgent((this.mainFrame?.Content as Pages.BakExPage)?.SettingsOriginal, true);

		if(this.systrayAgent != null && !string.IsNullOrEmpty(text))
			this.systrayAgent.ShowBalloonTip(10000, string.Empty, text, success ? syswf::ToolTipIcon.Info : syswf::ToolTipIcon.Error);
		}

	internal bool IsSysTrayAgentVisible
		{
		get
			{
			return this.systrayAgent != null && this.systrayAgent.Visible;
			}
		}

	private syswf::ContextMenuStrip? BuildContextMenuItems(Settings? settings)
		{
		List<syswf::ToolStripItem>? menuItems = null;

		syswf::ToolStripMenuItem menuItem_About;
		syswf::ToolStripMenuItem menuItem_Exit;


		// run task items (if there is an appointed settings data)

		if(settings != null)
			{if(settings.Tasks.SafeLength > 0)
				{
				//~ if no 'Settings' data is recognized then there are just two "regular" items in the context menu

				EventHandler menuItem_TaskClick = TaskMenuItem_Click;

				var tasks = new List<BackupTask>(settings.Tasks);


				// The capacity covers every task, the separator, and the regular items, although
				// only jump-list tasks are added.
				menuItems = new List<syswf::ToolStripItem>(settings.Tasks.Length + /*separator*/1 + /*regular*/3);


				// add a "run task" item for each task in a "task jump list" 

				tasks.Sort( (task1, task2) => String.Compare(task1.Name, task2.Name, StringComparison.InvariantCultureIgnoreCase) ); //< (locale-independent alphabet)

				for(int i = 0; i < tasks.Count; ++i)
					{if(tasks[i].InJumpList)
						{
						var menuItem_RunTask = new syswf::ToolStripMenuItem(String.Format(BakExApplication.GetLocStr("App_SysTrayRunTask"), tasks[i].Name), null, menuItem_TaskClick);
						menuItem_RunTask.Tag = tasks[i];

						menuItems.Add(menuItem_RunTask);
						}}


				menuItems.Add( new syswf::ToolStripSeparator() );
				}}


		menuItems = menuItems?? new List<syswf::ToolStripItem>(/*regular*/2);


		// open and exit menu items

		menuItem_About = new syswf::ToolStripMenuItem(BakExApplication.GetLocStr("App_SysTrayOpenApp"), null, ShowMainWindow);
		menuItem_Exit = new syswf::ToolStripMenuItem(BakExApplication.GetLocStr("App_SysTrayCloseApp"), null, DoExitClick);

		menuItems.Add(menuItem_About);
		menuItems.Add(menuItem_Exit);


		var menu = new syswf::ContextMenuStrip();

		menu.Items.AddRange(menuItems.ToArray());

		return menu;
		}

	internal void DoExitClick(object? sender, EventArgs ea)
		{
		UiUtil.InvokeOnDispatcherIfNeeded(UiUtil.SafeGetDispatcher(null), () =>
			{
			if(this.mainFrame.Content is Pages.BakExPage page)
				page.DoCloseClick(true, true);
			else
				ExitApp(sender, ea);
			} );
		}

	private void TaskMenuItem_Click(object? sender, EventArgs e)
		{
		var senderMenuItem = sender as syswf::ToolStripMenuItem;

		if(senderMenuItem != null)
			{
			var menuItemTag = senderMenuItem.Tag as BackupTask;

			if(menuItemTag != null)
				{
				TaskManagement.TaskManager.StartTask(menuItemTag.InternalId, true, 0);
				}
			}
		}

	internal void ShowMainWindow(object? sender, EventArgs? e)
		{
		if(this.Visibility != Visibility.Visible)
			{
			this.Visibility = Visibility.Visible;

			isFirstShow = false;
			ApplySizeAndState();
			}
		}

	internal void ExitApp(object? sender, EventArgs? e)
		{
		forceClosing = true;

		UiUtil.InvokeOnDispatcherIfNeeded(UiUtil.SafeGetDispatcher(this), () =>
			{
			CloseMainWindow();
			} );
		}
	//
	//:note: closing the windows with the 'try-catch' blocks attempts to close remaining windows
	//      even if an exception is thrown
	//
	static void SafeForceCloseWindow(Window? wnd)
		{
		try
			{
			// Only windows whose type name starts with the Dlg pages prefix get DialogResult set;
			// closing continues even if setting it throws.
			if( wnd != null && wnd.GetType().FullName!.StartsWith("Pelreto.BackupExpert.Pages.Dlg", StringComparison.Ordinal) )
				wnd.DialogResult = false;
			}
		catch(Exception ie)
			{
			if( Util.DoesInterpretedExceptionHaveToBeReThrown(ref ie) )
				throw;
			}

		try
			{
			wnd?.Close();
			}
		catch(Exception e)
			{
			if( Util.DoesInterpretedExceptionHaveToBeReThrown(ref e) )
				throw;
			}
		}

	static void CloseMainWindow()
		{
		try
			{
			Window? wndTmp = null;


			//-
			// (close top windows)

			while(true)
				{
				// The loop stops when no active window remains, or when the same window is still
				// on top after an attempt to close it, which would otherwise loop forever.
				var top = UiUtil.GetActiveWindow(null, null);

				if(top == null || top == wndTmp)
					break; // <<

				SafeForceCloseWindow(top);

				wndTmp = top;
				}


			var wndApp = Application.Current;

			if(wndApp != null)
				{
				//-
				// (close visible & invisible windows)

				// The windows are copied first, because closing one removes it from the
				// collection.
				var appTopLevelWindows = new Window[wndApp.Windows.Count];
				wndApp.Windows.CopyTo(appTopLevelWindows, 0);

				for(int i = 0, n = appTopLevelWindows.Length; i < n; ++i)
					SafeForceCloseWindow(appTopLevelWindows[i]);


				//-
				// (close the main window)

				SafeForceCloseWindow(wndApp.MainWindow);
				}
			}
		catch(Exception)
			{
			}
		}
	}
