/*
 * Replaces a window's system caption with a WPF title bar built from elements the markup supplies.
 * When the window is initialised, CreateTitleBar wraps its content in a two-row grid whose top row
 * holds the title panel, the controller panel and the button panel. When the window loads, OnLoad
 * strips the native caption and frame styles and swaps in a new window procedure. Every caption
 * button shares SystemCommand and tells it what to do through a CommandName parameter. The
 * property-changed callbacks swap elements in the panels once those panels exist; before that they
 * do nothing, and CreateTitleBar reads the values itself.
 */
using Calabash.Util.Win32;
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Calabash.UI.Behaviors
{
    public partial class CustomTitleBar : Behavior<Window>
    {
        /// <summary>
        /// These are registered as attached properties but read back from the behavior instance
        /// itself through GetValue, and each callback casts its target to CustomTitleBar.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached("Title", typeof(StackPanel), typeof(CustomTitleBar), new(null, TitlePropertyChanged));
        public static readonly DependencyProperty ControllerProperty = DependencyProperty.RegisterAttached("Controller", typeof(StackPanel), typeof(CustomTitleBar), new(null, ControllerPropertyChanged));
        public static readonly DependencyProperty MinimizeButtonProperty = DependencyProperty.RegisterAttached("MinimizeButton", typeof(Button), typeof(CustomTitleBar), new(null, MinimizeButtonPropertyChanged));
        public static readonly DependencyProperty MaximizeButtonProperty = DependencyProperty.RegisterAttached("MaximizeButton", typeof(Button), typeof(CustomTitleBar), new(null, MaximizeOrRestoreButtonPropertyChanged));
        public static readonly DependencyProperty RestoreButtonProperty = DependencyProperty.RegisterAttached("RestoreButton", typeof(Button), typeof(CustomTitleBar), new(null, MaximizeOrRestoreButtonPropertyChanged));
        public static readonly DependencyProperty CloseButtonProperty = DependencyProperty.RegisterAttached("CloseButton", typeof(Button), typeof(CustomTitleBar), new(null, CloseButtonPropertyChanged));
        public static readonly DependencyProperty HideButtonProperty = DependencyProperty.RegisterAttached("HideButton", typeof(Button), typeof(CustomTitleBar), new(null, HideButtonPropertyChanged));
        public static readonly DependencyProperty BarBackgroundProperty = DependencyProperty.RegisterAttached("BarBackground", typeof(Brush), typeof(CustomTitleBar), new(null, BarBackgroundPropertyChanged));
        /// <summary>
        /// Pixel height of the title row. Only CreateTitleBar reads it, so a change after
        /// initialisation does not resize the bar.
        /// </summary>
        public uint TitleBarHeigth { get; set; } = 25;
        private StackPanel Title => GetValue(TitleProperty) as StackPanel;
        private StackPanel Controller => GetValue(ControllerProperty) as StackPanel;
        private System.Windows.Controls.Button MinimizeButton => GetValue(MinimizeButtonProperty) as System.Windows.Controls.Button;
        private System.Windows.Controls.Button MaximizeButton => GetValue(MaximizeButtonProperty) as System.Windows.Controls.Button;
        private System.Windows.Controls.Button RestoreButton => GetValue(RestoreButtonProperty) as System.Windows.Controls.Button;
        private System.Windows.Controls.Button CloseButton => GetValue(CloseButtonProperty) as System.Windows.Controls.Button;
        private System.Windows.Controls.Button HideButton => GetValue(HideButtonProperty) as System.Windows.Controls.Button;
        private System.Windows.Media.Brush BarBackground => GetValue(BarBackgroundProperty) as System.Windows.Media.Brush;
        private Window window;
        /// <summary>
        /// Held in a field so the delegate stays referenced for as long as the native window
        /// procedure points at it; a delegate reachable only from native code could be garbage
        /// collected.
        /// </summary>
        private Win32Helper.Win32WndProcHandler procHandler;
        private IntPtr oldWndProc;

        /// <summary>
        /// The panels and the grid are null until CreateTitleBar runs, which is what the
        /// property-changed callbacks test before touching them.
        /// </summary>
        private StackPanel left;
        private Grid titlebar;
        private StackPanel right;
        /// <summary>
        /// When false, or when the window is maximised, HitTestNCA reports every point as client
        /// area.
        /// </summary>
        public bool Resizeable { get; set; }
        private StackPanel controllerPanel;

        /// <summary>
        /// Serves both the maximise and the restore property; e.Property decides which CommandName
        /// the new button sends.
        /// </summary>
        private static void MaximizeOrRestoreButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            UIElement ov = e.OldValue as UIElement, nv = e.NewValue as UIElement;
            if (titlebar.right != null)
            {
                // The old element is removed even when the new value is null, so clearing the
                // property takes the button off the bar.
                titlebar.right.Children.Remove(ov);
                if (nv != null)
                {
                    ((Button)nv).Command = titlebar.SystemCommand;
                    ((Button)nv).CommandParameter = e.Property == MaximizeButtonProperty ? CommandName.Maximize : CommandName.Restore;
                    var c = titlebar.right.Children.Count;
                    if (c == 0)
                    {
                        titlebar.right.Children.Add(nv);
                        return;
                    }
                    // Just after the minimise button, as CreateTitleBar places it; first when it is
                    // absent (IndexOf gives -1), so Insert stays in range.
                    var index = titlebar.right.Children.IndexOf(titlebar.MinimizeButton) + 1;
                    // Example: right holds [Min, Max, Close]. Replacing Max removes the old
                    // button, IndexOf(Min) is 0, and the new button goes to index 1, giving [Min,
                    // NewMax, Close].
                    titlebar.right.Children.Insert(index, nv);
                }
            }
        }

        private static void CloseButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            UIElement ov = e.OldValue as UIElement, nv = e.NewValue as UIElement;
            if (titlebar.right != null)
            {
                titlebar.right.Children.Remove(ov);
                if (nv != null)
                {
                    ((Button)nv).Command = titlebar.SystemCommand;
                    ((Button)nv).CommandParameter = CommandName.Close;
                    // Appended at the end, after any buttons already in the panel.
                    titlebar.right.Children.Add(nv);
                }
            }
        }

        private static void HideButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            UIElement ov = e.OldValue as UIElement, nv = e.NewValue as UIElement;
            if (titlebar.right != null)
            {
                titlebar.right.Children.Remove(ov);
                if (nv != null)
                {
                    ((Button)nv).Command = titlebar.SystemCommand;
                    ((Button)nv).CommandParameter = CommandName.Hide;
                    // Also appended at the end, so whichever of close and hide is set last ends up
                    // rightmost.
                    titlebar.right.Children.Add(nv);
                }
            }
        }

        private static void MinimizeButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            UIElement ov = e.OldValue as UIElement, nv = e.NewValue as UIElement;
            if (titlebar.right != null)
            {
                titlebar.right.Children.Remove(ov);
                if (nv != null)
                {
                    ((Button)nv).Command = titlebar.SystemCommand;
                    ((Button)nv).CommandParameter = CommandName.Minimize;
                    // Inserted at index 0 so the minimise button stays leftmost, as in the order
                    // CreateTitleBar uses.
                    titlebar.right.Children.Insert(0, nv);
                }
            }
        }

        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            UIElement ov = e.OldValue as UIElement, nv = e.NewValue as UIElement;
            if (titlebar.left != null)
            {
                titlebar.left.Children.Remove(ov);
                if (nv != null)
                {
                    // Index 0 keeps a replaced title first in the left panel.
                    titlebar.left.Children.Insert(0, nv);
                }
            }
        }

        private static void ControllerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            UIElement ov = e.OldValue as UIElement, nv = e.NewValue as UIElement;
            if (titlebar.controllerPanel != null)
            {
                titlebar.controllerPanel.Children.Remove(ov);
                if (nv != null)
                {
                    titlebar.controllerPanel.Children.Insert(0, nv);
                }
            }
        }

        private static void BarBackgroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var titlebar = d as CustomTitleBar;
            if (titlebar.titlebar != null)
            {
                // A null new value clears the background.
                titlebar.titlebar.Background = e.NewValue as Brush;
            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            window = AssociatedObject;
            procHandler = new Win32Helper.Win32WndProcHandler(WndProc);

            // Initialized builds the bar, Loaded changes the native styles (the handle exists by
            // then), and Activated picks which of maximise and restore to show.
            window.Initialized += OnInitialized;
            window.Loaded += OnLoad;
            window.Activated += OnActivated;

            // Created here, before Initialized fires, so CreateTitleBar and the callbacks give
            // buttons a non-null command.
            SystemCommand = new CalabashCommand(SystemCommandHandler);
        }

        private void OnActivated(object? sender, EventArgs e)
        {
            // CreateTitleBar collapses both buttons; this shows exactly one of them, restore when
            // maximised and maximise otherwise. The handler unsubscribes itself, so this runs on
            // the first activation only.
            if (RestoreButton != null && MaximizeButton != null)
            {
                var maximised = window.WindowState == WindowState.Maximized;
                RestoreButton.Visibility = maximised ? Visibility.Visible : Visibility.Collapsed;
                MaximizeButton.Visibility = maximised ? Visibility.Collapsed : Visibility.Visible;
            }
            window.Activated -= OnActivated;
        }

        private void OnInitialized(object? sender, EventArgs e)
        {
            CreateTitleBar();
        }

        enum CommandName
        {
            Minimize, Maximize, Restore, Close, Hide
        }

        private ICommand SystemCommand { get; set; }

        private void SystemCommandHandler(object obj)
        {
            // The parameter is the CommandName set on the button; close and hide go through WPF,
            // and the others go through ShowWindow.
            CommandName command = (CommandName)obj;
            var hwnd = new WindowInteropHelper(window).Handle;
            var execOrder = -1;
            if (command == CommandName.Close)
            {
                window.Close();
                return;
            }
            if (command == CommandName.Hide)
            {
                window.Hide();
                return;
            }
            switch (command)
            {
                case CommandName.Minimize:
                    execOrder = 6; // SW_MINIMIZE
                    break;
                case CommandName.Maximize:
                    execOrder = 3; // SW_MAXIMIZE
                    break;
                case CommandName.Restore:
                    execOrder = 9; // SW_RESTORE
                    break;
            }
            // execOrder stays -1 when no case matches, and then ShowWindow is not called.
            if (execOrder > 0)
            {
                Win32Helper.ShowWindow(hwnd, execOrder);
            }
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            long VISIBLE = 0x10000000L;
            long SYSMENU = 0x00080000L;
            long BORDER = 0x00800000L;
            long SIZEBOX = 0x00040000L;
            long MINIMIZEBOX = 0x00020000L;
            long MAXIMIZEBOX = 0x00010000L;
            long CAPTION = 0x00C00000L;          //标题栏 
            long CLIPCHILDREN = 0x02000000L;
            long CLIPSIBLINGS = 0x04000000L;

            var helper = new WindowInteropHelper(window);
            var handle = helper.Handle;
            // Index -16 is GWL_STYLE. The mask clears the caption, border, sizing frame, clipping,
            // system menu and both box bits, and then the visible bit is forced on.
            long flags = Win32Helper.GetWindowLong(handle, -16);
            flags &= ~(CAPTION | BORDER | SIZEBOX | CLIPCHILDREN | CLIPSIBLINGS | SYSMENU | MINIMIZEBOX | MAXIMIZEBOX);
            flags |= VISIBLE;

            // The minimise and maximise style bits are set only when matching buttons exist, so
            // the shell's minimise and maximise actions stay enabled for those buttons.
            if (MinimizeButton != null) flags |= MINIMIZEBOX;
            if (MaximizeButton != null && RestoreButton != null) flags |= MAXIMIZEBOX;

            Win32Helper.SetWindowLong(handle, -16, flags);
            // SWP_FRAMECHANGED with no move, size or z-order change makes the window apply the new
            // style bits at once.
            Win32Helper.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0,
                SetWindowPosFlags.DrawFrame | SetWindowPosFlags.NoMove | SetWindowPosFlags.NoSize | SetWindowPosFlags.NoZOrder);

            IntPtr newWndProc = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(procHandler);
            // Index -4 is GWL_WNDPROC; the previous procedure is kept in oldWndProc.
            oldWndProc = Win32Helper.SetWindowLongPtr(handle, -4, newWndProc);
        }

        /// <summary>
        /// Maps a screen point to a hit-test code from a 3 by 3 grid, treating a 7-pixel band
        /// inside each window edge as a resize border.
        /// </summary>
        private int HitTestNCA(tagPOINT ptMouse, IntPtr hWnd)
        {
            int HTCLIENT = 1;
            int HTLEFT = 10;
            int HTRIGHT = 11;
            int HTTOP = 12;
            int HTTOPLEFT = 13;
            int HTTOPRIGHT = 14;
            int HTBOTTOM = 15;
            int HTBOTTOMLEFT = 16;
            int HTBOTTOMRIGHT = 17;

            if (this.window.WindowState == System.Windows.WindowState.Maximized || !Resizeable) return HTCLIENT;

            // The window rectangle is read through an unmanaged buffer, copied into a tagRECT and
            // freed before any result is returned.
            IntPtr ptrRect = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(tagRECT)));
            Win32Helper.GetWindowRect(hWnd, ptrRect);
            tagRECT rect = (tagRECT)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrRect, typeof(tagRECT));
            tagRECT insideRect = new tagRECT
            {
                left = rect.left + 7,
                top = rect.top + 7,
                right = rect.right - 7,
                bottom = rect.bottom - 7
            };
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrRect);
            // Row and column start at 1, the client cell, and move to 0 or 2 only when the point
            // lies in an edge band; bands include both ends. Example: rect 100,50,900,650 and
            // point (103,300): y is outside 50..57 and 643..650, so row 1; x is in 100..107, so
            // column 0, giving HTLEFT. Point (895,645) gives row 2, column 2, HTBOTTOMRIGHT.
            ushort uRow = 1;
            ushort uCol = 1;
            int[][] l_aHitTests = new int[3][]
            {
                new[]{HTTOPLEFT, HTTOP, HTTOPRIGHT},
                new[]{HTLEFT, HTCLIENT, HTRIGHT},
                new[]{HTBOTTOMLEFT, HTBOTTOM, HTBOTTOMRIGHT},
            };

            if (ptMouse.y >= rect.top && ptMouse.y <= insideRect.top)
            {
                uRow = 0;
            }
            else if (ptMouse.y <= rect.bottom && ptMouse.y >= insideRect.bottom)
            {
                uRow = 2;
            }
            if (ptMouse.x >= rect.left && ptMouse.x <= insideRect.left)
            {
                uCol = 0;
            }
            else if (ptMouse.x <= rect.right && ptMouse.x >= insideRect.right)
            {
                uCol = 2;
            }

            return l_aHitTests[uRow][uCol];
        }

        private void CreateTitleBar()
        {
            // Setting window.Content to the grid first detaches the old content from the window,
            // so the grid can then take it as a child; the reverse order would fail, because an
            // element can have only one logical parent.
            var content = this.window.Content as UIElement;
            var grid = new Grid() { Name = "main" };
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(TitleBarHeigth, GridUnitType.Pixel) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            this.window.Content = grid;
            grid.Children.Add(content);
            Grid.SetRow(content, 1);

            titlebar = new Grid(); //the grid
            if (BarBackground != null) titlebar.Background = BarBackground;
            // Column 0 sizes to the title, column 1 is a star filler that pushes the rest right,
            // column 2 holds the controller panel and column 3 the caption buttons.
            titlebar.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            titlebar.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            titlebar.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            titlebar.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            Grid.SetRow(titlebar, 0);
            grid.Children.Add(titlebar);

            left = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(left, 0);
            if (Title != null)
            {
                left.Children.Add(Title);
            }
            titlebar.Children.Add(left);

            controllerPanel = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(controllerPanel, 2);
            if (Controller != null)
            {
                controllerPanel.Children.Add(Controller);
            }
            titlebar.Children.Add(controllerPanel);

            right = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Buttons are added in the order minimise, maximise, restore, close, hide, and each
            // gets SystemCommand with its own CommandName.
            if (MinimizeButton != null)
            {
                MinimizeButton.Command = SystemCommand;
                MinimizeButton.CommandParameter = CommandName.Minimize;
                right.Children.Add(MinimizeButton);
            }
            if (MaximizeButton != null)
            {
                MaximizeButton.Command = SystemCommand;
                MaximizeButton.CommandParameter = CommandName.Maximize;
                right.Children.Add(MaximizeButton);
                // Maximise and restore start collapsed until OnActivated shows the one that fits
                // the window state.
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            if (RestoreButton != null)
            {
                RestoreButton.Command = SystemCommand;
                RestoreButton.CommandParameter = CommandName.Restore;
                right.Children.Add(RestoreButton);
                RestoreButton.Visibility = Visibility.Collapsed;
            }
            if (CloseButton != null)
            {
                CloseButton.Command = SystemCommand;
                CloseButton.CommandParameter = CommandName.Close;
                right.Children.Add(CloseButton);
            }
            if (HideButton != null)
            {
                HideButton.Command = SystemCommand;
                HideButton.CommandParameter = CommandName.Hide;
                right.Children.Add(HideButton);
            }
            titlebar.Children.Add(right);
            Grid.SetColumn(right, 3);
        }
    }
}
