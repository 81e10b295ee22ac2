using SukiUI.Controls;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderWindow : SukiWindow
    {
    }
}
