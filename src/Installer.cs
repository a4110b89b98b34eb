/*
 * Runs either as a command-line checker or as a borderless WPF window that changes the chat app's
 * install. Main picks a mode from the arguments, lets only one interactive or update run hold a
 * per-session named mutex, and otherwise opens an Installer window. The window inspects the app on
 * a background task and maps the returned fingerprint to an Operation. ApplyChange then installs
 * or removes the add-on, restarts the app and inspects it again, and HandleFailure tries to
 * restore and relaunch when a step fails. The working, finished and applying flags are shared by
 * the button handlers, Wait, ShowAction and the Closing handler to block repeated clicks and
 * closing mid-change.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Threading.Tasks;
using CordPlus;

sealed class Installer : Window {
	/// <summary>
	/// Ready picks one of the first three; Uninstall comes only from the remove button.
	/// </summary>
	internal enum Operation { Install, Update, Reinstall, Uninstall }
	readonly Phoenix phoenix;
	Operation operation;
	/// <summary>
	/// Wait sets working and ShowAction clears it; after Finish, primary only closes the window;
	/// applying lasts through ApplyChange and blocks Close and Escape.
	/// </summary>
	bool working, finished, applying;
	/// <summary>
	/// StartMotion starts this; RevealActions uses it to hold the first reveal until 350 ms after
	/// the intro began.
	/// </summary>
	readonly Stopwatch shown;
	internal Grid Scene { get; private set; }
	Button primary, remove, closeButton;
	StackPanel actions, dots;
	TextBlock heading, detail;
	[DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
	[STAThread]
	static int Main(string[] args) {
		// Fixes the UI culture on every thread so framework exception messages shown in the window
		// or printed by --check come out in one language.
		CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
		string root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord");
		var client = new Phoenix(root);
		// Exits 0 only when both release checks return without throwing, and 1 on any exception.
		if (args.Length == 1 && args[0] == "--verify-release") {
			try {
				var executable = typeof(Installer).Assembly.Location;
				Updates.Verify(File.ReadAllBytes(executable));
				Updates.CheckVersion(executable, Phoenix.VersionNumber);
				return 0;
			} catch (Exception) { return 1; }
		}
		if (args.Length == 1 && args[0] == "--check") {
			try {
				Console.WriteLine(client.Installed() ? "CordPlus installed" : "Supported Phoenix 2.0.101321");
				return 0;
			} catch (Exception error) {
				Console.WriteLine(error.Message);
				return 1;
			}
		}
		bool updateCheck = args.Length == 1 && args[0] == "--check-updates";
		bool applyUpdate = args.Length == 3 && args[0] == "--apply-update";
		// Unknown or extra arguments exit with 2 before any mutex or window is created.
		if (args.Length != 0 && !updateCheck && !applyUpdate)
			return 2;
		bool owned = false;
		// The Local\ prefix scopes the mutex to the current session, so only one window or update
		// run holds it at a time.
		using (var setup = new System.Threading.Mutex(false, "Local\\CordPlus-Settings-Installer")) {
			try {
				// An update run waits up to 5 s for another holder to exit; every other mode gives
				// up at once.
				owned = setup.WaitOne(applyUpdate ? 5000 : 0);
			} catch (System.Threading.AbandonedMutexException) {
				owned = true;
			}
			if (!owned) {
				if (!updateCheck && !applyUpdate)
					MessageBox.Show("The installer is already open.", "CordPlus");
				return 1;
			}
			try {
				if (updateCheck)
					return Updates.Check(client);
				if (applyUpdate)
					return Updates.Run(client, args[1], args[2]);
				var app = new Application();
				return app.Run(new Installer(client));
			} catch (Exception) {
				// Silent modes turn any exception into exit code 1; the interactive mode rethrows
				// it.
				if (!updateCheck && !applyUpdate)
					throw;
				return 1;
			} finally {
				// Only reached when the mutex is owned, because the other path has already
				// returned.
				setup.ReleaseMutex();
			}
		}
	}
	internal Installer(Phoenix client) {
		phoenix = client;
		shown = new Stopwatch();
		CreateView();
		// Primary both starts the chosen operation and, once finished, closes the window.
		primary.Click += async (sender, e) => {
			if (finished) { Close(); return; }
			if (!working) await ApplyChange(operation);
		};
		remove.Click += async (sender, e) => { if (!working && !finished) await ApplyChange(Operation.Uninstall); };
		// Closing during a change would cut off the restart and restore steps, so it is cancelled
		// while applying.
		Closing += (sender, e) => { if (applying) e.Cancel = true; };
		// Shows the busy dots before the first inspection finishes; working stays true so no
		// button acts meanwhile.
		Wait("Checking Discord Phoenix");
		Loaded += async (sender, e) => {
			StartMotion();
			try {
				var fingerprint = await Task.Run(() => phoenix.Inspect());
				// The window may have been closed during the background inspection, so results are
				// ignored once it is unloaded.
				if (IsLoaded) Ready(fingerprint);
			} catch (Exception error) {
				if (IsLoaded) Finish("Setup unavailable", error.Message);
			}
		};
	}
	internal void Ready(string fingerprint) {
		// Only two fingerprints are recognised and any other value means Update. The value
		// ApplyChange expects after an install maps to Reinstall here.
		operation = fingerprint == "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc" ? Operation.Install :
		fingerprint == "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08" ? Operation.Reinstall :
		Operation.Update;
		string signature = operation == Operation.Install ? "The modified Discord app will lose its digital signature." : "Only uninstalling removes your plugin settings.";
		ShowAction("CordPlus", operation.ToString(), "Save your work first. Discord will restart.\n" + signature + "\nCordPlus updates automatically when Discord starts.", operation != Operation.Install);
	}
	internal void Wait(string status) {
		working = true;
		actions.Visibility = Visibility.Collapsed;
		closeButton.IsEnabled = !applying;
		detail.Text = status;
		dots.Visibility = Visibility.Visible;
	}
	void ShowAction(string title, string button, string message, bool canRemove) {
		working = applying = false;
		dots.Visibility = Visibility.Collapsed;
		heading.Text = title;
		detail.Text = message;
		// Long messages, such as error text, are repeated in a tooltip when over 160 characters.
		detail.ToolTip = message.Length > 160 ? message : null;
		primary.Content = button;
		// The primary button gets the extra width when it is the only action.
		primary.Width = canRemove ? 180 : 216;
		remove.Visibility = canRemove ? Visibility.Visible : Visibility.Collapsed;
		closeButton.IsEnabled = true;
		actions.Visibility = Visibility.Visible;
		RevealActions();
	}
	internal void Finish(string heading, string detail) {
		finished = true;
		ShowAction(heading, "Close", detail, false);
		// Makes Enter press Close on the final screen.
		primary.IsDefault = true;
	}
	internal void FinishSuccess(Operation selected) {
		if (selected == Operation.Uninstall) {
			Finish("CordPlus removed", "The original Discord app has been restored.");
			return;
		}
		Finish(selected == Operation.Reinstall ? "CordPlus reinstalled" : selected == Operation.Update ? "CordPlus updated" : "CordPlus installed", "Open CordPlus → Plugins in Discord settings to manage your plugins.");
	}
	internal static BitmapImage ImageResource(string name) {
		// OnLoad reads the whole stream during EndInit, so disposing it at the end of the using
		// block is fine; Freeze lets the image be shared across threads.
		using (var stream = typeof(Installer).Assembly.GetManifestResourceStream(name)) {
			var image = new BitmapImage();
			image.BeginInit();
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = stream;
			image.EndInit();
			image.Freeze();
			return image;
		}
	}
	void CreateView() {
		// The layout comes from embedded XAML; every name looked up below must exist in it or the
		// cast fails.
		using (var stream = typeof(Installer).Assembly.GetManifestResourceStream("CordPlus.View")) Scene = (Grid)XamlReader.Load(stream);
		Title = "CordPlus";
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = new SolidColorBrush(Color.FromRgb(48, 10, 15));
		// The scale never exceeds 1. For example, a 700-tall scene on a 560-tall work area gives
		// 0.8, and the Viewbox shrinks the scene to fit.
		double scale = Math.Min(1, Math.Min(SystemParameters.WorkArea.Width / Scene.Width, SystemParameters.WorkArea.Height / Scene.Height));
		Width = Scene.Width * scale;
		Height = Scene.Height * scale;
		Content = new Viewbox { Child = Scene };
		Icon = ImageResource("CordPlus.Logo");
		((Image)Scene.FindName("Logo")).Source = Icon;
		((Image)Scene.FindName("Backdrop")).Source = ImageResource("CordPlus.Backdrop");
		((TextBlock)Scene.FindName("Version")).Text = "v"+Phoenix.Label(Phoenix.VersionNumber);
		primary = (Button)Scene.FindName("Primary"); remove = (Button)Scene.FindName("Remove"); closeButton = (Button)Scene.FindName("CloseWindow");
		actions = (StackPanel)Scene.FindName("Actions"); dots = (StackPanel)Scene.FindName("Dots"); heading=(TextBlock)Scene.FindName("Heading"); detail=(TextBlock)Scene.FindName("Detail");
		((Button)Scene.FindName("Minimize")).Click += (s,e) => WindowState = WindowState.Minimized;
		closeButton.Click += (s,e) => Close();
		// The window has no system border, so a press anywhere on it drags it.
		MouseLeftButtonDown += (s,e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
		KeyDown += (s,e) => { if(e.Key==Key.Escape && !applying) Close(); };
	}
	/// <summary>
	/// The native handle only exists from this point, so the window attribute is set here.
	/// </summary>
	protected override void OnSourceInitialized(EventArgs e) {
		base.OnSourceInitialized(e);
		int enabled=2;
		DwmSetWindowAttribute(new WindowInteropHelper(this).Handle,33,ref enabled,4);
	}
	async Task ApplyChange(Operation selected) {
		applying = true;
		bool install = selected != Operation.Uninstall, reinstall = selected == Operation.Reinstall, closed = false;
		bool changed = false, restarting = false;
		Wait(reinstall ? "Reinstalling CordPlus" : install ? "Preparing CordPlus" : "Preparing to restore Discord");
		try {
			if (install) await Task.Run(() => Updates.Install(phoenix, typeof(Installer).Assembly.Location));
			// Change runs this callback on the worker thread; Dispatcher.Invoke moves the status
			// updates to the UI thread, and closed tells HandleFailure that the app was shut down
			// by this run.
			await Task.Run(() => phoenix.Change(install, () => { Dispatcher.Invoke(() => Wait("Closing Discord")); phoenix.Close(); closed = true; Dispatcher.Invoke(()=>Wait("Verifying files")); }, reinstall));
			changed = true;
			if (install) phoenix.PrepareRemoval(); else phoenix.CleanRemoval();
			if (closed) {
				// restarting stays true until Started confirms launch, so a failure here makes
				// HandleFailure check the result again.
				Wait("Restarting Discord"); restarting = true; phoenix.Launch();
				if (!await Task.Run(() => phoenix.Started())) throw new IOException("Could not confirm that Discord started.");
				restarting = false;
			}
			string actual = await Task.Run(() => phoenix.Inspect());
			// After an install the fingerprint must equal the one Ready maps to Reinstall; after
			// an uninstall, the one it maps to Install.
			if (actual != (install ? "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08" : "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc")) throw new IOException("The Discord files changed during setup.");
			// Old updater files are removed only after the new install has been verified.
			if (install) phoenix.CleanUpdates(phoenix.Updater(Phoenix.VersionNumber));
			FinishSuccess(selected);
		} catch (Exception error) {
			await HandleFailure(selected, closed, changed, restarting, error.Message);
		}
	}
	async Task HandleFailure(Operation selected, bool closed, bool changed, bool restarting, string message) {
		bool install = selected != Operation.Uninstall;
		try {
			// Recovery runs only when this run closed the app and it has not come back on its own.
			if (closed && !phoenix.Running()) {
				if (changed && install) {
					// When Installed reports true after a change, the change is reversed with
					// Change(false), whose callback refuses if the app started meanwhile.
					if (await Task.Run(() => phoenix.Installed())) {
						Wait("Restoring Discord");
						await Task.Run(() => phoenix.Change(false, () => { if (phoenix.Running()) throw new IOException("Discord is already running."); }, false));
						restarting = false;
						message += " The original Discord app has been restored.";
					}
				}
				// The app is relaunched in every case except an uninstall whose change already
				// succeeded.
				if (!changed || install) phoenix.Launch();
			}
		} catch (Exception error) { message += "\n" + error.Message; }
		// A pending restart can still count as success: the app must be running before and after
		// an inspection that returns the expected fingerprint.
		if (restarting) try { string expected = install ? "0b08e2ff8711b441900f16631dd5bb2f207982e7e32d9e88552e7208436b6e08" : "fac6bd3e5632a0a7f4cd810a9b1db23590eda81123a78bdd0446c4794746d1bc"; if (await Task.Run(()=>phoenix.Running() && phoenix.Inspect() == expected && phoenix.Running())) { FinishSuccess(selected); return; } } catch (Exception error) { message += "\n" + error.Message; }
		Finish("Check your installation", message);
	}
	internal void StartMotion() {
		shown.Restart();
		var layer = (Canvas)Scene.FindName("Embers");
		Glow(layer, 118, 55, 161, 3.2); Glow(layer, 557, 52, 200, 2.3); Glow(layer, 184, 423, 230, 3.9); Glow(layer, 593, 409, 152, 2.8);
		// The fixed seed gives the same ember layout on every run.
		var random = new Random(217);
		// Even indices go in the left band and odd indices in the right.
		for (int index=0; index<32; index++) Ember(layer, random, index % 2 == 0);
		Fade((UIElement)Scene.FindName("Brand"), 0, 620);
		Fade(dots, 320, 220); Fade(detail, 320, 220);
		for (int index=0; index<dots.Children.Count; index++) {
			var lift = new TranslateTransform();
			dots.Children[index].RenderTransform = lift;
			// Each dot starts 145 ms after the previous one. In every 960 ms cycle it rises 12
			// units by 230 ms, is back by 460 ms and then rests.
			var rise = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(index*145), Duration = TimeSpan.FromMilliseconds(960), RepeatBehavior = RepeatBehavior.Forever };
			rise.KeyFrames.Add(new EasingDoubleKeyFrame(-12, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(230)), new SineEase { EasingMode = EasingMode.EaseInOut }));
			rise.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(460)), new SineEase { EasingMode = EasingMode.EaseInOut }));
			lift.BeginAnimation(TranslateTransform.YProperty, rise);
		}
	}
	static void Glow(Canvas layer,int x,int y,int radius,double seconds) {
		var bloom = new Ellipse { Width=radius*2, Height=radius*1.5, Fill=new RadialGradientBrush(Color.FromArgb(190,255,97,15),Color.FromArgb(0,255,43,16)) };
		// Centres the ellipse, which is 2r wide and 1.5r tall, on (x, y) by offsetting r and
		// 0.75r.
		Canvas.SetLeft(bloom,x-radius); Canvas.SetTop(bloom,y-radius*.75); layer.Children.Add(bloom);
		var move=new TranslateTransform(); bloom.RenderTransform=move;
		var brighten=new DoubleAnimation(.04,.56,TimeSpan.FromSeconds(seconds)){ AutoReverse=true, RepeatBehavior=RepeatBehavior.Forever, EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}};
		bloom.BeginAnimation(OpacityProperty,brighten);
		// The clone keeps auto-reverse, endless repeat and easing; the sideways drift runs 1.6
		// times slower than the glow.
		var drift=brighten.Clone(); drift.From=-36; drift.To=36; drift.Duration=TimeSpan.FromSeconds(seconds*1.6);
		move.BeginAnimation(TranslateTransform.XProperty,drift);
	}
	static void Ember(Canvas layer,Random random,bool left) {
		double size=4+random.NextDouble()*7; var ember=new Ellipse{Width=size,Height=size,Fill=new RadialGradientBrush{GradientStops={new GradientStop(Color.FromRgb(255,225,141),0),new GradientStop(Color.FromArgb(150,255,112,33),.32),new GradientStop(Color.FromArgb(0,255,70,18),1)}}};
		// X falls in 12–213 on the left or 474–675 on the right, and Y in 170–491.
		Canvas.SetLeft(ember,(left?12:474)+random.Next(202)); Canvas.SetTop(ember,random.Next(170,492)); layer.Children.Add(ember);
		var move=new TranslateTransform(); ember.RenderTransform=move;
		// A negative BeginTime starts each ember partway through its cycle, so they do not all
		// rise in step.
		var duration=TimeSpan.FromSeconds(4+random.NextDouble()*6); var offset=TimeSpan.FromSeconds(-random.NextDouble()*duration.TotalSeconds);
		var rise=new DoubleAnimation(0,-random.Next(135,320),duration){BeginTime=offset,RepeatBehavior=RepeatBehavior.Forever};
		move.BeginAnimation(TranslateTransform.YProperty,rise);
		// The clone keeps From 0, the duration and the start offset, so sideways drift and rise
		// share one timeline.
		var drift=rise.Clone(); drift.To=random.Next(-40,40); drift.EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}; move.BeginAnimation(TranslateTransform.XProperty,drift);
		// Opacity fades in to a random peak by 28 % of the cycle, sinks to 0.3 by 68 % and is gone
		// at the end.
		ember.BeginAnimation(OpacityProperty,new DoubleAnimationUsingKeyFrames{BeginTime=offset,Duration=duration,RepeatBehavior=RepeatBehavior.Forever,KeyFrames={new LinearDoubleKeyFrame(0,KeyTime.FromPercent(0)),new LinearDoubleKeyFrame(.35+random.NextDouble()*.6,KeyTime.FromPercent(.28)),new LinearDoubleKeyFrame(.3,KeyTime.FromPercent(.68)),new LinearDoubleKeyFrame(0,KeyTime.FromPercent(1))}});
	}
	static void Fade(UIElement element,double delay,double duration) {
		element.Opacity=0; element.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(duration)){BeginTime=TimeSpan.FromMilliseconds(delay),EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});
	}
	void RevealActions() {
		if (!shown.IsRunning) return;
		// For example, with 120 ms elapsed the delay is 230 ms; from 350 ms onward it is 0.
		double delay=Math.Max(0,350-shown.Elapsed.TotalMilliseconds);
		Fade(actions,delay,420); Fade(detail,delay+70,350);
		// Actions stay disabled until the slide-in completes, so clicks cannot land on buttons
		// that are still moving.
		var lift=new TranslateTransform(0,30); actions.RenderTransform=lift; actions.IsEnabled=false;
		var animation=new DoubleAnimation(30,0,TimeSpan.FromMilliseconds(450)){BeginTime=TimeSpan.FromMilliseconds(delay),EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}};
		animation.Completed += (s,e) => actions.IsEnabled=true;
		lift.BeginAnimation(TranslateTransform.YProperty,animation);
	}
}
