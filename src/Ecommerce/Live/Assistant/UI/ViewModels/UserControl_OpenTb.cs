/*
 * Starts one more copy of the Taobao streaming tool. It reads the executable path stored under
 * TaobaoLiveTool's section and resolves it with LiveToolComponent.ProgramFolderPath. When no file
 * exists at the resolved path, it publishes a TipDialog and starts nothing.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Prism.Commands;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// The multi-open tab: starts one more instance of the Taobao streaming tool, beside any that
    /// run already, from the path its stream-code tab uses.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.opentb")]
    class UserControl_OpenTb : ViewModel
    {
        private readonly IWorkDirectoryStorage workDirectoryStorage;
        private readonly IMessageBus messageBus;

        public UserControl_OpenTb(IWorkDirectoryStorage workDirectoryStorage, IMessageBus messageBus)
        {
            this.workDirectoryStorage = workDirectoryStorage;
            this.messageBus = messageBus;
        }

        public ICommand OpenTb
        {
            get
            {
                // Every read of the property builds a new command. Each run also reads the stored
                // path again, so a path saved after the tab loaded is still used.
                return new DelegateCommand(() =>
                {
                    workDirectoryStorage.GetValue(TaobaoLiveTool.Section, LiveToolComponent.ExePathKey, out var exePath);
                    exePath = LiveToolComponent.ProgramFolderPath(exePath);
                    if (!File.Exists(exePath))
                    {
                        // A missing executable only shows the tip; the false argument is passed to
                        // Publish unchanged.
                        messageBus.Publish(new TipDialog() { content = "请先在淘宝推流码页下载安装淘宝直播", needReopen = false }, false);
                        return;
                    }
                    // The tool's own folder is its working directory, so any relative paths it
                    // uses resolve from there rather than from this program's folder.
                    Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) });
                });
            }
        }
    }
}
