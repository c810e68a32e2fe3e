/*
 * View model for the warehouse map screen: it loads occupancy data for the session's deposit from
 * the database and pushes it into the MapBuilder. Reloads happen on each validation tick and
 * whenever the map calls its UpdateLocations hook, which pauses the timer while it runs. The
 * construction order matters: the map must be assigned before the first tick, because every reload
 * writes into WarehouseMap. Map clicks arrive through GetInformationsCommand, which either selects
 * a group on the map or opens a location detail dialog whose add action forwards to the buffer
 * view model.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.UserControls.Sections.WarehouseMap;
using Jalvovik.WMS.ViewModel;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components.MapBuilder;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.WarehouseMap
{
    public class WarehouseMapViewModel : BaseContentViewModel
    {
        private DelegateCommand _getInformationsCommand;
        /// <summary>
        /// Comando utilizzato per recuperare informazioni circa il deposito
        /// e aggiungere un pallet al buffer
        /// </summary>
        public DelegateCommand GetInformationsCommand
        {
            get
            {
                // The command is created on first access and reused afterwards, so bindings always
                // get the same instance.
                if(_getInformationsCommand == null)
                {
                    // The command parameter is cast to string, so the view must bind a string such
                    // as a location code or a "_"-prefixed group.
                    _getInformationsCommand = new DelegateCommand((param) => GetInformations((string)param));
                }

                return _getInformationsCommand;
            }
        }

        private string _selectedGroup;
        public string SelectedGroup
        {
            get
            {
                return _selectedGroup;
            }
            set
            {
                _selectedGroup = value;
                NotifyPropertyChanged(nameof(SelectedGroup));
            }
        }

        private MapBuilder _warehouseMap;
        public MapBuilder WarehouseMap
        {
            get
            {
                return _warehouseMap;
            }
            set
            {
                _warehouseMap = value;
                // The timer is stopped during a refresh requested by the map, so a timed refresh
                // cannot run at the same time; it starts again even if UpdateStorages throws.
                _warehouseMap.UpdateLocations = async () =>
                {
                    ValidatorTimer.Stop();
                    try
                    {
                        await UpdateStorages();
                    }
                    finally
                    {
                        ValidatorTimer.Start();
                    }
                };
                NotifyPropertyChanged(nameof(WarehouseMap));
            }
        }

        public string TemplatePath
        {
            get
            {
                // Paper roll sessions use the PaperWarehouse template; every other WMS type uses
                // the generic Warehouse template from the same utilities folder.
                if (WMSSessionInfos.WMSType == WMSType.PaperRoll)
                {
                    return DynaAssetsManager.GetWMSUtilitiesPath() + @"\PaperWarehouse.xls";
                }
                else
                {
                    return DynaAssetsManager.GetWMSUtilitiesPath() + @"\Warehouse.xls";
                }
            }

        }

        private string _depositCode;
        public string DepositCode
        {
            get
            {
                // The code is loaded lazily on first read and then cached; a null or empty value
                // counts as not yet loaded, so setting it to empty forces a new query on the next
                // read.
                if (string.IsNullOrEmpty(_depositCode))
                {
                    new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
                    {
                        using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                        {
                            // First throws InvalidOperationException when no deposit matches the
                            // session's DepositId.
                            _depositCode = dbContext.Deposits.Where(x => x.Id == WMSSessionInfos.DepositId).Select(x => x.Code).First();
                        }
                    });
                }
                return _depositCode;
            }
            set
            {
                _depositCode = value;
                NotifyPropertyChanged(nameof(DepositCode));
            }
        }

        public BufferViewModel BufferViewModel { get; set; }

        public WarehouseMapViewModel(MapBuilder mapBuilder, BufferViewModel bufferViewModel) : base(5)
        {
            // BufferViewModel is assigned first because the detail dialog's add callback relies on
            // it.
            BufferViewModel = bufferViewModel;
            WarehouseMap = mapBuilder;
            // This runs after WarehouseMap is set, since the first reload calls
            // WarehouseMap.UpdateStorages.
            PerformFirstTick();
        }

        public override Task OnValidationTickElapsed()
        {
            // Each timer tick performs a full reload of location occupancy.
            return UpdateStorages();
        }

        // serve un metodo di evidenziazione per mvvm
        public void LightUpLocation(string code)
        {
            WarehouseMap.LightUpLocation(code);
        }

        public async Task UpdateStorages()
        {
            // The query completes before the map is touched, so the map receives one complete list
            // per refresh.
            List<LocationInfo> items = await _getLocationInfos();
            WarehouseMap.UpdateStorages(items);
        }

        private async Task<List<LocationInfo>> _getLocationInfos(string code = null)
        {
            var locationInfos = new List<LocationInfo>();
            // The query runs inside WMSExecutionStrategy; locationInfos is read only after
            // ExecuteAsync has completed.
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                // The warehouse type filter depends on the session type: paper roll sessions query
                // the paper warehouse, and all others query the finished product warehouse.
                string warehouseTypeCode = "Prodotto Finito";
                if (WMSSessionInfos.WMSType == WMSType.PaperRoll)
                {
                    warehouseTypeCode = "Carta in Bobina";
                }
                using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var result = await dbContext.WMS_GetLocationInfoAsync(WMSSessionInfos.DepositId, warehouseTypeCode);
                    foreach (var item in result)
                    {
                        // Each stored procedure row is copied into a LocationInfo with its code,
                        // group, description, and current and maximum pallet counts.
                        locationInfos.Add(new LocationInfo
                        {
                            Code = item.Code,
                            Group = item.Group,
                            Description = item.Description,
                            MaxPalletNumber = item.MaxPalletNumber,
                            PalletNumber = item.PalletNumber
                        });
                    }
                }
            }, CancellationToken.None);

            return locationInfos;
        }

        private async Task GetInformations(string param)
        {
            // A leading underscore marks a group rather than a location. Every underscore is
            // removed, so "_A" selects group "A" and "_A_1" selects "A1".
            if (param.StartsWith("_"))
            {
                WarehouseMap.SelectedGroup = param.Replace("_", string.Empty);
            }
            else
            {
                // The callback passes a location code to the buffer with the flag set to true.
                LocationDetailViewModel locationDetailViewModel = new LocationDetailViewModel(param, (code) => BufferViewModel.AddToBuffer(code, true));
                // Paper roll sessions use the PaperRollLocationDetail view, and all others use
                // LocationDetail; both open in the "LocationDetail" dialog host.
                switch (WMSSessionInfos.WMSType)
                {
                    case WMSType.PaperRoll:
                        object result = await DialogHost.Show(new PaperRollLocationDetail()
                        {
                            DataContext = locationDetailViewModel
                        }, "LocationDetail",
                        delegate (object sender, DialogClosingEventArgs e)
                        {
                            // The detail view model is disposed when the dialog closes, so a new
                            // one is built for every click.
                            locationDetailViewModel.Dispose();
                        });
                        break;
                    default:
                        result = await DialogHost.Show(new LocationDetail()
                        {
                            DataContext = locationDetailViewModel
                        }, "LocationDetail",
                        delegate (object sender, DialogClosingEventArgs e)
                        {
                            locationDetailViewModel.Dispose();
                        });
                        break;
                }
            }
        }
    }
}
