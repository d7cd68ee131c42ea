// Stand-in for the maker's cloud SDK: queries. A query holds what a request would carry (address,
// headers, metadata, filter, body) and the store operation that answers it; Execute runs it
// through the client's virtual Execute overloads, as the SDK does.
using System;
using System.Collections.Generic;
using System.IO;
using MeldaRix.Api.Client.LocalCloud;
using MeldaRix.Api.Client.Requests.Filters;

namespace MeldaRix.Api.Client.Requests
{
    public interface IQuery
    {
        QueryMetadata Metadata { get; }
        IQuery WithMetadata(QueryMetadata metadata);
        IQuery AddHeader(string name, string value);
        void Execute();
    }

    public interface IQuery<T> where T : class
    {
        QueryMetadata Metadata { get; }
        IQuery<T> WithMetadata(QueryMetadata metadata);
        IQuery<T> AddHeader(string name, string value);
        IQuery<T> WithBaseUri(Uri baseUri);
        IQuery<T> Filter(TypeFilter filter);
        IQuery<TExpected> Expect<TExpected>() where TExpected : class;
        T Execute();
    }

    public interface IStreamQuery : IQuery<Stream>
    {
    }

    public class QueryMetadata
    {
        public bool IsExpectedToThrow { get; set; }
    }

    /// <summary>
    /// What a query carries to the store.
    /// </summary>
    public abstract class QueryBase
    {
        internal QueryBase(IMeldaRixClient client)
        {
            Client = (MeldaRixClient)client;
        }

        internal MeldaRixClient Client { get; }
        internal Uri Address { get; set; }
        internal string ActionName { get; set; }
        internal Dictionary<string, string> Headers { get; private set; } = new Dictionary<string, string>();
        internal TypeFilter TypeFilter { get; set; }
        public QueryMetadata Metadata { get; protected set; }
        public string HttpMethod { get; set; } = "GET";
        public object Body { get; set; }

        internal void CopyTo(QueryBase other)
        {
            other.Address = Address;
            other.ActionName = ActionName;
            other.Headers = Headers;
            other.TypeFilter = TypeFilter;
            other.Metadata = Metadata;
            other.HttpMethod = HttpMethod;
            other.Body = Body;
        }
    }

    public class Query : QueryBase, IQuery
    {
        private readonly Action<Request> _operation;

        internal Query(IMeldaRixClient client, Uri address, Action<Request> operation) : base(client)
        {
            Address = address;
            _operation = operation;
        }

        public IQuery WithMetadata(QueryMetadata metadata)
        {
            Metadata = metadata;
            return this;
        }

        public IQuery AddHeader(string name, string value)
        {
            Headers[name] = value;
            return this;
        }

        public void Execute()
        {
            Client.Execute(this);
        }

        internal void Run(MeldaRixClient client)
        {
            _operation(new Request(client, this));
        }
    }

    public class Query<T> : QueryBase, IQuery<T> where T : class
    {
        private Func<Request, T> _operation;

        /// <summary>
        /// Answers of the same request in another form, for Expect (e.g. a download specification
        /// instead of the content).
        /// </summary>
        internal Dictionary<Type, Func<Request, object>> Alternatives { get; } = new Dictionary<Type, Func<Request, object>>();

        public Query(IMeldaRixClient client) : base(client)
        {
        }

        internal Query(IMeldaRixClient client, Uri address, Func<Request, T> operation) : base(client)
        {
            Address = address;
            _operation = operation;
        }

        public Query<T> Uri(Uri uri)
        {
            Address = uri;
            return this;
        }

        public Query<T> Action(string action)
        {
            ActionName = action;
            return this;
        }

        public IQuery<T> WithMetadata(QueryMetadata metadata)
        {
            Metadata = metadata;
            return this;
        }

        public IQuery<T> AddHeader(string name, string value)
        {
            Headers[name] = value;
            return this;
        }

        /// <summary>
        /// Sends the request to another host (a zone proxy); the local store serves every host.
        /// </summary>
        public IQuery<T> WithBaseUri(Uri baseUri)
        {
            return this;
        }

        public IQuery<T> Filter(TypeFilter filter)
        {
            TypeFilter = filter;
            return this;
        }

        public IQuery<TExpected> Expect<TExpected>() where TExpected : class
        {
            Func<Request, object> alternative;
            var operation = Alternatives.TryGetValue(typeof(TExpected), out alternative)
                ? alternative
                : (Func<Request, object>)(request => Answer(request));
            return Derive(request => (TExpected)operation(request));
        }

        public T Execute()
        {
            return Client.Execute<T>(this);
        }

        /// <summary>
        /// A query of the same request whose answer is computed from this query's answer.
        /// </summary>
        internal Query<TResult> Derive<TResult>(Func<Request, TResult> operation) where TResult : class
        {
            var derived = new Query<TResult>(Client, Address, operation);
            CopyTo(derived);
            return derived;
        }

        internal T Answer(Request request)
        {
            return _operation != null ? _operation(request) : (T)request.Store.Dispatch(request);
        }

        internal T Run(MeldaRixClient client)
        {
            return Answer(new Request(client, this));
        }
    }
}

namespace MeldaRix.Api.Client.Requests.Filters
{
    public class TypeFilter
    {
        public TypeFilter(string typeName)
        {
            TypeName = typeName;
        }

        public string TypeName { get; }

        /// <summary>
        /// "MeldaRix.Api.Models.Folder" admits folders only.
        /// </summary>
        internal bool Admits(Models.Item item)
        {
            return item.GetType().Name == TypeName.Substring(TypeName.LastIndexOf('.') + 1);
        }
    }
}
