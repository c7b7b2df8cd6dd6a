namespace Evvebex.LWeb.LWeb802
{
    // DataContext of the view; LWebView.xaml binds nothing to it yet
    public class LWebViewModel
    {
        public LWebViewModel(LWebView view)
        {
        }
    }
}
