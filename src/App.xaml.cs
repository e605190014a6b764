using System.Windows;

namespace BWLFriend;

public partial class App : Application
{
}
