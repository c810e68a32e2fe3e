/*
 * Keeps an observable list of trip wrappers in step with the database on each validation tick.
 * Trips are read from the views database and walked in section and transport-time order. New ones
 * are inserted before the first later trip, known ones get fresh data, and trips gone from the
 * result are dropped. A second pass against the ERP database then sets each wrapper's in-charge
 * flag. Both passes run through a WMSExecutionStrategy.
 */
#region

	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Data.Entity;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Jalvovik.WMS.Models;
	using Jalvovik.WMS.ViewModel;
	using ERP.Database;
	using ERP.Database.Views;
	using ERP.Domain;
	using ERP.Domain.Components;

#endregion

namespace Jalvovik.WMS.ViewModels.Trips
{
	public class UserTripsViewModel : BaseViewModel
	{
		#region Properties

			public ObservableCollection<TripItemWrapper> _userTrips;

			/// <summary>
			/// The backing list is created on first read, so this never returns null.
			/// </summary>
			public ObservableCollection<TripItemWrapper> UserTrips
			{
				get
				{
					if (_userTrips == null)
					{
						_userTrips = new ObservableCollection<TripItemWrapper>();
					}

					return _userTrips;
				}
			}

			public bool ShowDestinationNameOverHolderName => AppSettings.GetValue<bool>("WMS.WMSTrips.ShowDestinationNameOverHolderName");

		#endregion

		#region Constructor

			public UserTripsViewModel() : base(5)
			{
				PerformFirstTick();
			}
		#endregion

		#region Methods

			public override async Task OnValidationTickElapsed()
			{
				var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));

				await strategy.ExecuteAsync(async () =>
				{
					using (var dbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
					{
						// Taken before the loop, so inserts made in this tick don't change which
						// fetched trips count as new.
						var tripIds = UserTrips.Select(z => z.TripItem.Id).ToList();

						var trips = await TripItemWrapper.GetTrips(dbContext);

						foreach (var trip in trips.OrderBy(x => x.TripItem.Section).ThenBy(x => x.TripItem.TransportDateTime))
						{
							if (!tripIds.Contains(trip.TripItem.Id))
							{
								// With no later trip the insert goes after the last item.
								var index = UserTrips.Count;
								var el = UserTrips.FirstOrDefault(x => x.TripItem.TransportDateTime > trip.TripItem.TransportDateTime);
								if (el != null)
								{
									// Inserting just before the first later trip.
									index = UserTrips.IndexOf(el);
								}

								UserTrips.Insert(index, trip);
							}
							else
							{
								// Refreshes the wrapper in place. Its rows are cleared and change
								// notices are raised, so bound views pick up the new section and
								// load.
								var t = UserTrips.Where(x => x.Id == trip.Id).First();
								var sameTransportDate = t.TripItem.TransportDateTime == trip.TripItem.TransportDateTime;
								var sameSection = t.TripItem.Section == trip.TripItem.Section;

								t.TripItem = trip.TripItem;
								t.TripRows = null;
								t.TripItem.NotifyPropertyChanged("Section");
								t.TripItem.NotifyPropertyChanged("LoadPercentage");

								// Moves the wrapper only when its time or section changed. With
								// times 8:00, 10:00 and 12:00 and one trip moved to 11:00, it is
								// removed and put back before 12:00.
								if (!sameTransportDate || !sameSection)
								{
									UserTrips.Remove(t);
									var index = UserTrips.Count;
									var el = UserTrips.FirstOrDefault(x => x.TripItem.TransportDateTime > t.TripItem.TransportDateTime && x.Id != t.Id);
									if (el != null)
									{
										index = UserTrips.IndexOf(el);
									}

									UserTrips.Insert(index, t);
								}
							}
						}

						// Ids still in the list but absent from the fetched trips.
						var toBeRemoved = UserTrips.Select(x => x.TripItem.Id).Where(y => !trips.Select(x => x.TripItem.Id).Contains(y)).ToList();

						// Iterates a copy, since removing from the collection being enumerated
						// would throw.
						foreach (var t in UserTrips.ToList())
						{
							if (toBeRemoved.Contains(t.TripItem.Id))
							{
								UserTrips.Remove(t);
							}
						}
					}
				}, CancellationToken.None);

				await strategy.ExecuteAsync(async () =>
				{
					using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
					{
						await _updateTripIsInCharge(dbContext);
					}
				}, CancellationToken.None);
			}

			/// <summary>
			/// A trip counts as in charge if it has a non-deleted activity that has started and not
			/// ended. This runs one query per wrapper.
			/// </summary>
			private async Task _updateTripIsInCharge(ErpDatabaseContainer dbContext)
			{
				foreach (var tripItemWrapper in UserTrips)
				{
					tripItemWrapper.IsInCharge = await dbContext.TripActivities.Where(x =>
						!x.IsDeleted &&
						x.TripId == tripItemWrapper.TripItem.Id &&
						x.StartedAt != null &&
						x.EndedAt == null
					).AnyAsync();
				}
			}

		#endregion
	}
}
