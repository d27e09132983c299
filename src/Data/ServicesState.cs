/*
 * Holds the loader's shared status. Each setter goes through SetProperty, which raises
 * PropertyChanged only when the value actually differs. Sync results live in a concurrent
 * dictionary, so parallel table loads can write them at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using jalmevio.Data.Database;

namespace jalmevio.Data;

public class ServicesState : ObservableObject, IServicesState
{
	private bool _IsServicePaused;
	private bool _IsDatabaseConnected;
	private bool _IsDataLakeConfigured;
	private bool _IsLicenseValid;
	private DateTime _LicenseExpiration;
	private readonly ConcurrentDictionary<string, SyncInformation> _SyncInformation = new();

	public bool IsServicePaused { get => _IsServicePaused; set => SetProperty(ref _IsServicePaused, value); }
	public bool IsDatabaseConnected { get => _IsDatabaseConnected; set => SetProperty(ref _IsDatabaseConnected, value); }
	public bool IsDataLakeConfigured { get => _IsDataLakeConfigured; set => SetProperty(ref _IsDataLakeConfigured, value); }
	public bool IsLicenseValid { get => _IsLicenseValid; set => SetProperty(ref _IsLicenseValid, value); }
	public DateTime LicenseExpiration { get => _LicenseExpiration; set => SetProperty(ref _LicenseExpiration, value); }
	public IReadOnlyDictionary<string, SyncInformation> SyncInformation => _SyncInformation;
	/// <summary>
	/// Both counts are recomputed on each read; ErrorCounts of 0, 2 and 0 give TablesOk 2 and
	/// TablesError 1.
	/// </summary>
	public int TablesOk => _SyncInformation.Values.Count(s => s.ErrorCount == 0);
	public int TablesError => _SyncInformation.Values.Count(s => s.ErrorCount > 0);

	public void SetSyncInformation(SyncInformation syncInformation)
	{
		// A later result for the same table replaces the earlier one. The event names
		// SyncInformation, because the dictionary object itself never changes.
		_SyncInformation[syncInformation.TableName] = syncInformation;
		OnPropertyChanged(nameof(SyncInformation));
	}
}
