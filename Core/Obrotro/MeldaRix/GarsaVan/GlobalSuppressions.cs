using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.CfFileIOEvents.EventSource.Name")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.AspectNTFileIOEvents.EventSource.Name")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.PrimeStorage.PersistDBStorageHousekeeping.StatsTable")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.PrimeStorage.PersistDBStorageHousekeeping.JournalTable")]
[assembly: SuppressMessage("Usage", "CC0022:Should dispose object", Justification = "<Pending>", Scope = "member", Target = "~M:Obrotro.MeldaRix.GarsaVan.Utils.ExceptionFactory.Interop.Windows.Win32Exceptions.#ctor(Obrotro.MeldaRix.GarsaVan.Interop.Windows.Win32Error)")]
[assembly: SuppressMessage("Usage", "CC0022:Should dispose object", Justification = "<Pending>", Scope = "member", Target = "~M:Obrotro.MeldaRix.GarsaVan.Utils.ExceptionFactory.Interop.Windows.Win32Exceptions.#cctor")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.PrimeStorage.PersistDBStorageQueueSync.VirtualSyncJobQueue")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.PrimeStorage.PersistDBStorageQueueAsync.WorkQueue")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.Persistence.IPersistDBStorageQueueAsync.WorkQueue")]
[assembly: SuppressMessage("Usage", "CC0045:Do not assign property within its getter.", Justification = "<Pending>", Scope = "member", Target = "~P:Obrotro.MeldaRix.GarsaVan.Persistence.IPersistDBStorageQueueSync.VirtualSyncJobQueue")]
