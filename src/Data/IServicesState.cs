/*
 * Declares the status shared by the loader and the pages. It raises PropertyChanged for refreshes,
 * and sync results are keyed by table name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using jalmevio.Data.Database;

namespace jalmevio.Data;

public interface IServicesState : INotifyPropertyChanged
{
	bool IsServicePaused { get; set; }
	bool IsDatabaseConnected { get; set; }
	bool IsDataLakeConfigured { get; set; }
	bool IsLicenseValid { get; set; }
	DateTime LicenseExpiration { get; set; }
	IReadOnlyDictionary<string, SyncInformation> SyncInformation { get; }
	int TablesOk { get; }
	int TablesError { get; }

	void SetSyncInformation(SyncInformation syncInformation);
}
