/*
 * Extends the base client so every query passes through the stored ApiCallHeaders before the base
 * Execute runs. Each of the four Execute overrides replaces the query with whatever AddHeaders
 * returns, then forwards it.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Requests;
using System.IO;

namespace Obrotro.Sync.Service.Authentication
{
  public class SyncMeldaRixClient : InternalMeldaRixClient
  {
    private ApiCallHeaders _headers;
    public SyncMeldaRixClient(string baseUri, ApiCallHeaders headers, Configuration config) : base(baseUri, config)
    {
      _headers = headers;
    }

    public override void Execute(IQuery query)
    {
      query = _headers.AddHeaders(query);
      base.Execute(query);
    }

    public override Stream Execute(IQuery<Stream> stream)
    {
      stream = _headers.AddHeaders(stream);
      return base.Execute(stream);
    }

    public override Stream Execute(IStreamQuery stream)
    {
      // AddHeaders accepts IQuery<Stream>, so its result is cast back to IStreamQuery; a returned
      // object of another type throws InvalidCastException.
      stream = (IStreamQuery)_headers.AddHeaders((IQuery<Stream>)stream);
      return base.Execute(stream);
    }

    public override T Execute<T>(IQuery<T> query)
    {
      query = _headers.AddHeaders(query);
      return base.Execute(query);
    }
  }
}
