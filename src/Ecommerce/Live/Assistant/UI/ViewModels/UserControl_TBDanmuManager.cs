using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.UI.ViewModels.danmu;
using Prism.Commands;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// The danmu manager tab: its rooms on the Taobao platform, each connected with a danmu window of
    /// its own, its black words, ding sound and keywords set in their windows, and disconnected only
    /// after the confirmation says yes.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.tbdanmumanager")]
    class UserControl_TBDanmuManager : ViewModel
    {
        private readonly IRoomService roomService;
        private readonly ICalabashServiceProvider _serviceProvider;

        public UserControl_TBDanmuManager(IRoomService roomService, ICalabashServiceProvider serviceProvider)
        {
            this.roomService = roomService;
            _serviceProvider = serviceProvider;
        }

        public ObservableCollection<IRoomSession> RoomList { get; } = new ObservableCollection<IRoomSession>();

        public ICommand AddRoom => new DelegateCommand(() =>
        {
            var room = roomService.CreateRoom();
            room.PlatformId = "taobao";
            RoomList.Add(room);
        });

        /// <summary>
        /// The window takes the room before it connects: the room raises its events with no check
        /// for a handler.
        /// </summary>
        public ICommand Connect => new DelegateCommand<IRoomSession>(room =>
        {
            if (string.IsNullOrEmpty(room.RoomId))
            {
                return;
            }
            UIHelper.CreateWindow(Module, "DanmuWindow.xaml", "vm.DanmuWindow", (window, vm) => (vm as DanmuWindow).RoomSession = room).Show();
            roomService.Connect(room);
            Refresh(room);
        });

        public ICommand Disconnect => new DelegateCommand<IRoomSession>(room =>
        {
            if (ShowDialog("DisconnectConfirmWindow.xaml", "vm.DisconnectConfirmWindow", null))
            {
                roomService.Disconnect(room);
                Refresh(room);
            }
        });

        public ICommand RemoveRoom => new DelegateCommand<IRoomSession>(room =>
        {
            roomService.RemoveRoom(room);
            RoomList.Remove(room);
        });

        public ICommand SetBlackWords => new DelegateCommand<IRoomSession>(room =>
            ShowDialog("BlackWordsWindow.xaml", "vm.BlackWordsWindow", vm => (vm as BlackWordsWindow).RoomSession = room));

        public ICommand SetDingVoice => new DelegateCommand<IRoomSession>(room =>
            ShowDialog("DingVoiceWindow.xaml", "vm.DingVoiceWindow", vm => (vm as DingVoiceWindow).RoomSession = room));

        private ICalabashModule Module => _serviceProvider.GetService<ICalabashModule>("Main");

        /// <summary>
        /// A dialog owned by the main window; true when it closed with a yes.
        /// </summary>
        private bool ShowDialog(string view, string viewModelKey, Action<IViewModel> action)
        {
            var window = UIHelper.CreateWindow(Module, view, viewModelKey, (w, vm) => action?.Invoke(vm));
            window.Owner = Application.Current.MainWindow;
            return window.ShowDialog() == true;
        }

        /// <summary>
        /// The room's row is built anew, to show whether it is connected: the room tells no one of
        /// its changes.
        /// </summary>
        private void Refresh(IRoomSession room)
        {
            RoomList[RoomList.IndexOf(room)] = room;
        }
    }
}
