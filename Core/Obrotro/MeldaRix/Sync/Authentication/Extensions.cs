/*
 * Helpers for the SAML web flow and the form model: form-encoded POST bodies, reading responses as
 * text, a null-or-empty string test, and a scope that brackets an API call with the form's begin
 * and end callbacks.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public static class Extensions
    {
        /// <summary>
        /// Must run before GetResponse because it writes the body to the request stream.
        /// ContentLength is the UTF-8 byte count, not the character count.
        /// </summary>
        public static void AddPostData(this WebRequest req, IDictionary<string, List<string>> postValues)
        {
            byte[] data = Encoding.UTF8.GetBytes(BuildPostData(postValues));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// For example, {a: [1, x y]} becomes a=1&amp;a=x%20y. Only values are escaped, and a null
        /// or empty dictionary gives an empty string.
        /// </summary>
        private static string BuildPostData(IDictionary<string, List<string>> postValues)
        {
            if (postValues == null || postValues.Count == 0)
            {
                return "";
            }
            StringBuilder queryBuilder = new StringBuilder();
            foreach (var p in postValues)
            {
                foreach (var value in p.Value)
                {
                    queryBuilder.AppendFormat(String.Format("{0}={1}&", p.Key, Uri.EscapeDataString(value)));
                }
            }
            queryBuilder.Remove(queryBuilder.Length - 1, 1);
            return queryBuilder.ToString();
        }

        public static string GetBody(this WebResponse resp)
        {
            using(var reader = new StreamReader(resp.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool IsNullOrEmpty(this string s)
        {
            return String.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Runs start when constructed and end on the first Dispose only, so disposing twice calls
        /// end once.
        /// </summary>
        class GenericDisposable : IDisposable
        {
            private Action end;
            private bool disposed;

            public GenericDisposable(Action start, Action end)
            {
                this.disposed = false;
                this.end = end;
                start();
            }

            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                    end();
                }
            }
        }

        /// <summary>
        /// Meant for using blocks, so OnEndApiCall runs even when the wrapped call throws.
        /// </summary>
        internal static IDisposable SetWaitCursor(this IAuthenticationForm authForm)
        {
            return new GenericDisposable(() => authForm.OnBeginApiCall(), () => authForm.OnEndApiCall());
        }
    }
}
