namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public partial class BufferViewModel : BaseViewModel
    {
    }
}
