/*
 * Plain settable data carrier for an event: its type plus instance, path, top-level folder and
 * originator device strings.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Ens.Client
{
    public class EnsEvent
    {
        public EnsEventType EventType { get; set; }
        public String Instance { get; set; }
        public String Path { get; set; }
        public String TopLevelFolder { get; set; }
        public String OriginatorDeviceId { get; set; }
    }
}
