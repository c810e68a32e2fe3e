/*
 * Contract for a functionality view model. It exposes reading state, a description and a warehouse
 * map view model obtained on demand through a delegate. It also declares an asynchronous buffer
 * read that takes the readings collection and a per-reading callback, and an explicit Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;

namespace Jalvovik.WMS.UserControls.Sections.Functionalities
{
    public interface IFunctionalityViewModel
    {
        bool IsReading { get; set; }
        string Description { get; set; }
        Func<WarehouseMapViewModel> GetWarehouseMapViewModel { get; set; }

        Task ReadBuffer(ObservableCollection<BufferReading> bufferReadings, Action<BufferReading> onBufferRead);

        void Dispose();
    }
}
