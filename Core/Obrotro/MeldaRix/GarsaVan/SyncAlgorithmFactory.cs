/*
 * Holds the shared services needed to build a SyncAlgorithm and creates one per job on request.
 * GetInstance builds a REST v3 API helper for the job and then checks three preconditions in
 * order: helper success, dashboard data readiness and existence of the job's local root folder.
 * The first failing check throws. A missing root folder also publishes
 * SyncJobRootFolderNotFoundEvent with the job id before throwing. On success, the helper, the job
 * and the current dashboard data are passed with the stored services into a new SyncAlgorithm.
 */
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.GarsaVan;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.FileTransfer;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.API;
using JalvaRa.SyncEngine;
using System;
using System.IO;
using MeldaRix.Api.Client.Logging;
using Obrotro.MeldaRix.GarsaVan.OS;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class SyncAlgorithmFactory
    {
        /// <summary>
        /// Set once by the constructor and shared by every algorithm this factory creates.
        /// </summary>
        private IMeldaRixApiProvider sfApiProvider;
        private SyncUserCapabilitiesManager userCapabilitiesManager;
        private SyncEngineService syncEngineService;
        private ISyncEventPublisher eventPublisher;
        private TransferQueue transferQueue;
        private DashboardDataModelService dashboardDataModelService;
        private FolderVersioningEnabledCache folderVersioningEnabledCache;
        private FileProgressAll transferProgress;
        private IShell osShell;
        private UnderConstructionCollection underConstruction;

        public SyncAlgorithmFactory(IMeldaRixApiProvider sfApiProvider,
            SyncUserCapabilitiesManager userCapabilitiesManager, SyncEngineService syncEngineService,
            ISyncEventPublisher eventPublisher, TransferQueue transferQueue,
            DashboardDataModelService dashboardDataModelService, FolderVersioningEnabledCache folderVersioningEnabledCache,
            FileProgressAll transferProgress, IShell osShell, UnderConstructionCollection underConstruction)
        {
            this.sfApiProvider = sfApiProvider;
            this.userCapabilitiesManager = userCapabilitiesManager;
            this.syncEngineService = syncEngineService;
            this.eventPublisher = eventPublisher;
            this.transferQueue = transferQueue;
            this.dashboardDataModelService = dashboardDataModelService;
            this.folderVersioningEnabledCache = folderVersioningEnabledCache;
            this.transferProgress = transferProgress;
            this.osShell = osShell;
            this.underConstruction = underConstruction;
        }

        public SyncAlgorithm GetInstance(SyncJob job, ApiUsage apiUsage)
        {
            // The helper is built before any check, so an unready dashboard or missing folder
            // still costs a helper construction.
            APIHelper apiHelper = GetApiHelper(job, apiUsage);
            if (!apiHelper.Success)
                throw new Exception(string.Format("{0} failed to create good {1} instance: {2}", GetType().Name,
                    typeof(APIHelper).Name, apiHelper.Result));

            // Dashboard data is read only after this check, since the algorithm receives its
            // current value.
            if (!dashboardDataModelService.IsDashboardDataReady)
                throw new Exception(string.Format("{0} can't create {1} until {2} ready", GetType().Name,
                    typeof(SyncAlgorithm).Name, typeof(DashboardDataModelService).Name));

            DirectoryInfo root = new DirectoryInfo(job.LocalFolderPath);
            if (!root.Exists)
            {
                eventPublisher.Publish(new SyncJobRootFolderNotFoundEvent(job.Id));
                throw new Exception(string.Format("Job Root Folder {0} does not exists", job.LocalFolderPath));
            }

            // The algorithm gets a snapshot reference to DashboardData as it stands now, not the
            // service itself.
            return new SyncAlgorithm(eventPublisher, apiHelper, job, transferQueue, dashboardDataModelService.DashboardData, folderVersioningEnabledCache, syncEngineService, transferProgress, osShell, underConstruction);
        }

        private APIHelper GetApiHelper(SyncJob job, ApiUsage apiUsage)
        {
            // Only the job and apiUsage vary per call; the other arguments come from the factory's
            // fields.
            return new RestV3Helper(job, sfApiProvider, userCapabilitiesManager, syncEngineService, eventPublisher, apiUsage, false);
        }
    }
}
