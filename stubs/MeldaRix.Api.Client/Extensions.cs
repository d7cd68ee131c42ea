// Stand-in for the maker's cloud SDK: query extensions.
using System;
using System.Linq.Expressions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Extensions
{
    public static class QueryExtensions
    {
        /// <summary>
        /// Names a field the answer must hold. The local store answers with whole models, which
        /// hold every field.
        /// </summary>
        public static IQuery<T> Select<T>(this IQuery<T> query, Expression<Func<T, object>> field) where T : class
        {
            return query;
        }

        public static IQuery<ODataFeed<T>> Select<T>(this IQuery<ODataFeed<T>> query, Expression<Func<T, object>> field) where T : class
        {
            return query;
        }

        /// <summary>
        /// A query whose answer is the projection of this query's answer.
        /// </summary>
        public static IQuery<TResult> Project<T, TResult>(this IQuery<T> query, Expression<Func<T, TResult>> projection)
            where T : class where TResult : class
        {
            var source = (Query<T>)query;
            var project = projection.Compile();
            return source.Derive(request => project(source.Answer(request)));
        }

        public static SafeEnum<T> ToSafeEnum<T>(this T value) where T : struct
        {
            return value;
        }
    }
}
