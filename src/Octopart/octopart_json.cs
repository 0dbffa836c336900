/*
 * Typed model of a JSON part-search reply, read with Newtonsoft.Json. RootObject echoes the
 * Request and holds one Result per query. Each Result lists matching Items, and each Item carries
 * brand, datasheets, reference designs and specs. Members typed object accept whatever JSON shape
 * arrives, including null. Specs arrive as a JSON object of named entries, so SpecsConverter turns
 * them into a SortedDictionary keyed by each spec's metadata key; writing back to JSON throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace bom_manager.Octopart
{
	public class Query
	{
		public object brand { get; set; }
		public int limit { get; set; }
		public object mpn { get; set; }
		public object mpn_or_sku { get; set; }
		public string q { get; set; }
		public object reference { get; set; }
		public object seller { get; set; }
		public object sku { get; set; }
		public int start { get; set; }
	}

	public class Request
	{
		public bool exact_only { get; set; }
		public List<Query> queries { get; set; }
	}

	public class Source
	{
		public string name { get; set; }
		public string uid { get; set; }
	}

	public class Attribution
	{
		public object first_acquired { get; set; }
		public List<Source> sources { get; set; }
	}

	public class Metadata
	{
		public string date_created { get; set; }
		public string last_updated { get; set; }
		/// <summary>
		/// Nullable, so a JSON null or a missing page count or size stays null instead of failing
		/// or becoming 0.
		/// </summary>
		public int? num_pages { get; set; }
		public int? size_bytes { get; set; }
	}

	public class Datasheet
	{
		public Attribution attribution { get; set; }
		public Metadata metadata { get; set; }
		public string mimetype { get; set; }
		public string url { get; set; }
	}

	public class ReferenceDesign
	{
		public Attribution attribution { get; set; }
		public object description { get; set; }
		public object metadata { get; set; }
		public string mimetype { get; set; }
		public string title { get; set; }
		public string url { get; set; }
	}

	public class SpecUnitOfMeasurement
	{
		public string name { get; set; }
		public string symbol { get; set; }
	}

	public class SpecMetadata
	{
		public string key { get; set; }
		public string name { get; set; }
		public string datatype { get; set; }
		public SpecUnitOfMeasurement unit { get; set; }
	}

	public class Spec
	{
		public Attribution attribution { get; set; }
		public string display_value { get; set; }
		public object max_value { get; set; }
		public SpecMetadata metadata { get; set; }
		public object min_value { get; set; }
		public List<string> value { get; set; }
	}

	public class SpecsConverter : Newtonsoft.Json.JsonConverter {
		public override bool CanConvert(Type objectType) {
			return objectType == typeof(Spec);
		}

		/// <summary>
		/// Reads the whole specs object into a JObject, then walks its properties from First
		/// through Next. Each property prints as its quoted name, a colon and the value, so cutting
		/// at the first '{' leaves only the value's JSON, which is parsed again as a Spec. The
		/// result is ordered by key string, not by the order in the reply.
		/// </summary>
		public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer) {
			SortedDictionary<string, Spec> list = new SortedDictionary<string, Spec>();
			var jObject = (Newtonsoft.Json.Linq.JObject)serializer.Deserialize(reader);

			Newtonsoft.Json.Linq.JToken c = jObject.First;
			// An empty specs object skips the loop and yields an empty dictionary.
			if (jObject.Count > 0) {
				string str = c.ToString();
				while (true) {
					try {
						str = c.ToString();
						str = str.Substring(str.IndexOf('{'));
						Spec tmp = Newtonsoft.Json.JsonConvert.DeserializeObject<Spec>(str);
						// Add throws on a repeated metadata key, and a spec without metadata
						// throws on the lookup; the empty catch skips such an entry and moves on,
						// so it is dropped without notice.
						list.Add(tmp.metadata.key, tmp);
					} catch {
					}
					try {
						c = c.Next;
						if(c == null) {
							break;
						}
					} catch {
						break;
					}
				}
			}
			return list;
		}

		public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer) {
			throw new NotSupportedException();
		}
	}


	public class Brand
	{
		public string name { get; set; }
		public string homepage_url { get; set; }
	}
	public class Item {
		public List<Spec> __list;
		public Brand brand { get; set; }
		public Item () { __list = new List<Spec>(); }
		public List<Datasheet> datasheets { get; set; }
		public string mpn { get; set; }
		public List<ReferenceDesign> reference_designs { get; set; }
		/// <summary>
		/// Because the converter is applied to this property directly, Newtonsoft calls ReadJson
		/// for it and does not consult CanConvert.
		/// </summary>
		[Newtonsoft.Json.JsonConverter(typeof(SpecsConverter))]
		public SortedDictionary<string, Spec> specs { get; set; }
		public string short_description { get; set; }
	}

	public class Result
	{
		public string __class__ { get; set; }
		public object error { get; set; }
		public int hits { get; set; }
		public List<Item> items { get; set; }
		public object reference { get; set; }
	}

	public class RootObject
	{
		public string __class__ { get; set; }
		public int msec { get; set; }
		public Request request { get; set; }
		public List<Result> results { get; set; }
	}

}
