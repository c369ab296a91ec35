namespace IXROREL.Remoting
{
	using System.Collections;
	using System.Reflection;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;

	/// <summary>
	/// ChannelServices.GetChannelSinkProperties as its callers use it: null for an object that is not a
	/// proxy, and setting a key (e.g. "internal_calls") sets it on every client channel sink that has
	/// that key. Mono throws for a non-proxy and its dictionary is read-only.
	/// </summary>
	public class ChannelSinkProperties : Hashtable
	{
		private IDictionary[] sinks;

		public static IDictionary Get(object proxy)
		{
			if (!RemotingServices.IsTransparentProxy(proxy))
				return null;
			IDictionary props = ChannelServices.GetChannelSinkProperties(proxy);
			// Mono keeps the sinks' dictionaries in a private array; .NET's own dictionary is writable.
			FieldInfo field = props.GetType().GetField("dictionaries", BindingFlags.Instance | BindingFlags.NonPublic);
			if (field == null)
				return props;
			ChannelSinkProperties res = new ChannelSinkProperties();
			res.sinks = (IDictionary[])field.GetValue(props);
			return res;
		}

		public override object this[object key]
		{
			get
			{
				foreach (IDictionary d in sinks)
					if (Has(d, key))
						return d[key];
				return null;
			}
			set
			{
				foreach (IDictionary d in sinks)
					if (Has(d, key))
						d[key] = value;
			}
		}

		// By the sink's Keys, as .NET's Contains does; Mono's Contains ignores them.
		private static bool Has(IDictionary d, object key)
		{
			if (d != null)
				foreach (object k in d.Keys)
					if (key.Equals(k))
						return true;
			return false;
		}
	}
}
