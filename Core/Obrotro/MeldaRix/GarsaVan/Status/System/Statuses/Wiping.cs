/*
 * A wiping status whose table is filled in the constructor and allows a single exit.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Wiping : SystemErrorStatus
    {
        /// <summary>
        /// The only entry leads to `Unconfigured`, so wiping can end only by unconfiguring sync.
        /// </summary>
        public Wiping()
        {
            var operationToStatusMap = new Dictionary<Operation, SystemStatus>();
            operationToStatusMap.Add(Operation.UnconfigureSync, new Unconfigured());
            ValidStatusOperations = operationToStatusMap;
        }
    }
}
