/*
 * Wraps WebClient so that every request it creates shares one CookieContainer, accepts gzip or
 * deflate replies and, once a timeout is set, carries that timeout. GetRequest loads a page with
 * query parameters that apply to that call only. PostRequest sends form values and decodes the
 * reply as UTF-8. GetAllCookies reads the container's internal tables by reflection to collect
 * every stored cookie.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Collections.Specialized;
using Newtonsoft.Json;




namespace ElementalKingdoms
{
	public class CookieAwareWebClient : WebClient
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Null leaves each request at the HttpWebRequest default; a value is in milliseconds, as
		/// HttpWebRequest.Timeout takes it.
		/// </summary>
		private int? _timeout = null;
		
		public int? Timeout
		{
			get { return _timeout; }
			set { _timeout = value;  }
		}
		public CookieContainer CookieContainer { get; private set; }
		

		public CookieAwareWebClient()
		{			
			this.CookieContainer = new CookieContainer();
		}
		public void SetTimeout(int timeout)
		{
			_timeout = timeout;
		}
		
		protected override WebRequest GetWebRequest(Uri address)
		{
			// The shared container is what carries cookies set by one response into later requests
			// from this client.
			var request = (HttpWebRequest)base.GetWebRequest(address);
			request.CookieContainer = this.CookieContainer;
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			if (_timeout.HasValue)
			{
				request.Timeout = _timeout.Value;
			}
			return request;
		}
		private void AddQueryParams(NameValueCollection parameters)
		{
			// Only this call's parameters are sent; GetRequest clears them after its request, so
			// no later request from this client sends them again.
			QueryString.Clear();
			if (parameters == null)
				return;
			foreach (var key in parameters.AllKeys)
			{
				QueryString.Add(key, parameters[key]);
			}
		}
		public string GetRequest(string url, NameValueCollection queryParams)
		{
			AddQueryParams(queryParams);
			string result = this.DownloadString(url);
			QueryString.Clear();
			return result;
		}

		public string PostRequest(string url, NameValueCollection queryParams)
		{
			byte[] result = this.UploadValues(url, queryParams);
			string response = System.Text.Encoding.UTF8.GetString(result);
			log.DebugFormat("POST Response received was :\n{0}", response);
			return response;
		}
		

		public CookieCollection GetAllCookies()
		{
			CookieCollection cookieCollection = new CookieCollection();

			// CookieContainer has no public list of its domains, so the non-public field that
			// holds them is read by reflection. Each entry maps a domain key to an object whose
			// non-public list is keyed by cookie path.
			Hashtable table = (Hashtable)this.CookieContainer.GetType().InvokeMember("m_domainTable",
				System.Reflection.BindingFlags.NonPublic |
				System.Reflection.BindingFlags.GetField |
				System.Reflection.BindingFlags.Instance,
				null,
				this.CookieContainer,
				new object[] { });

			foreach (var tableKey in table.Keys)
			{
				String str_tableKey = (string)tableKey;

				// A leading dot marks a domain-wide key; the dot is dropped so the key can serve
				// as a host name.
				if (str_tableKey[0] == '.')
				{
					str_tableKey = str_tableKey.Substring(1);
				}

				SortedList list = (SortedList)table[tableKey].GetType().InvokeMember("m_list",
					System.Reflection.BindingFlags.NonPublic |
					System.Reflection.BindingFlags.GetField |
					System.Reflection.BindingFlags.Instance,
					null,
					table[tableKey],
					new object[] { });

				foreach (var listKey in list.Keys)
				{
					// The https scheme makes GetCookies also return cookies that are marked
					// Secure.
					String url = "https://" + str_tableKey + (string)listKey;
					cookieCollection.Add(this.CookieContainer.GetCookies(new Uri(url)));
				}
			}

			return cookieCollection;
		}
	}

	
}
