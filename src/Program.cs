/*
 * Repeatedly downloads a fixed set of real-estate search responses, cuts each one into listing
 * records by plain string splitting, and stores them in a SQL Server database. Main runs forever.
 * For each URL it retries the download until a long enough response arrives, then registers the
 * URL in infosources. Each record then becomes a jobs row, is linked to an entities row, and has
 * its field/value pairs written to jobsattributesvalues under ids from AttributeTypes. Status text
 * comes from mlsstates, which Main fills at startup from the tab-separated mlss table. The
 * database helpers open a new connection from the shared connectionString for every call and retry
 * up to ten times before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;

namespace RedfinSitter {
    /// <summary>
    /// Holds all program state in static fields, so mlsstates must be filled and connectionString
    /// settled at the start of Main, before any parsing or database call.
    /// </summary>
    class Program {
        /// <summary>
        /// Search URLs, one per line, split on CRLF or LF with empty entries dropped so the line
        /// endings of the source text do not matter. Each URL is also the name under which its
        /// infosources row is looked up, so editing a URL creates a new source row with its own id
        /// and job history.
        /// </summary>
        static string[] lists = @"http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=35.31099109214005&long=-79.76915870420486&market=north-carolina&sf=1,2,3,4&sold_within_days=&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=35.31099109214005&long=-79.76915870420486&market=north-carolina&sf=&sold_within_days=10&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=33.43481395501595&long=-117.40255536675198&market=socal&sf=1,2,3,4&sold_within_days=&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=33.43481395501595&long=-117.40255536675198&market=socal&sf=&sold_within_days=10&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=32.07642150443308&long=-97.00318554890826&market=dallas&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=39.724419166465054&long=-104.88437985059852&market=denver&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=29.555046717838824&long=-95.49919230190034&market=houston&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=35.626895158756966&long=-115.60444932213397&market=lasvegas&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=40.689024474851415&long=-72.90253462683238&market=newyork&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=43.580003922335486&long=-123.08828143231204&market=oregon&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=39.669786857622185&long=-75.41463344230675&market=philadelphia&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=32.89941956166719&long=-111.89140234649699&market=phoenix&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=37.32464720373437&long=-121.15115222052395&market=sacramento&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=36.61842285911337&long=-121.87246090560097&market=sanfrancisco&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=47.02812827737455&long=-121.72253649097149&market=seattle&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=38.403789985036944&long=-77.26821518694783&market=dc&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=33.236683387787025&long=-84.21926008235334&market=atlanta&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=29.93921621550838&long=-97.66101778200925&market=austin&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=41.861602666017454&long=-71.42025184908795&market=boston&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3
http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=41.22613710919862&long=-89.08735889402305&market=chicago&sf=1,2,3,4&sold_within_days=90&v=8&zoomLevel=8&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3".Split(new string[] {
            "\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);

    
        /// <summary>
        /// Without arguments the built-in connectionString is used; the first argument, if given,
        /// replaces it for every later database call.
        /// </summary>
        static void Main(string[] args) {
            if (args.Length > 0) connectionString = args[0];
            // Endpoint notified with action=listrunended after a URL's records have all been
            // processed.
            string processor = "http://203.0.113.10/gcserverproduction/Fuser.ashx";

            // Each mlss line is "code TAB label": column 0 becomes the key and column 1 the value,
            // e.g. "211\tNew" gives mlsstates["211"] = "New". A line without a tab would throw
            // IndexOutOfRangeException, and a repeated code would make Dictionary.Add throw, both
            // before any download.
            foreach (var mlsline in mlss.Split(new string[] {
                "\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries)) {
                mlsstates.Add(mlsline.Split(new[] {
                    '\t'
                })[0], mlsline.Split(new[] {
                    '\t'
                })[1]);
            }

            // Cache from field name to AttributeTypes ID that lives across all passes of the
            // endless loop, so each field name costs at most one lookup (and one insert) per
            // process run.
            var attributetypeids = new Dictionary<string, string>();

            // Endless outer loop with no pause: after the last URL the first is fetched again at
            // once.
            while (true) {
                foreach (var list in lists) {
                    var listcontents = new StringBuilder();
                    // Download retry loop with no attempt limit: any exception, including the
                    // short-response check, prints its message and tries again, so an unreachable
                    // URL holds the whole program at this point.
                    while (true) {
                        listcontents = new StringBuilder();
                        try {
                            var client = new ExtendedWebClient();
                            client.Timeout = -1;
                            client.Headers [HttpRequestHeader.UserAgent] =
                                "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/535.2 (KHTML, like Gecko) Chrome/15.0.874.121 Safari/535.2";
                            listcontents.Append(client.DownloadString(list));
                            // Responses under 1000 characters are treated as failures and retried
                            // rather than parsed.
                            if (listcontents.Length < 1000) throw new Exception("Short response");
                        } catch (Exception e) {
                            Console.WriteLine(e.Message);
                            continue;
                        }
                        break;
                    }
                    // Finds this URL's infosources row; single quotes are doubled so the URL stays
                    // one SQL string literal. If no row exists it is inserted and read back, so id
                    // and round come from the database rather than from this code.
                    var listdata = GetDataTable("select * from infosources where name='" + list.Replace("'", "''") + "'");
                    if (listdata.Rows.Count == 0) {
                        ExecuteSQL("insert into infosources (name) values('" + list.Replace("'", "''") + "')");
                        listdata = GetDataTable("select * from infosources where name='" + list.Replace("'", "''") + "'");
                    }
                    // listid and round are written into every jobs row created for this URL during
                    // this pass.
                    var listid = listdata.Rows[0]["id"].ToString();
                    var round = listdata.Rows[0]["round"].ToString();

                    // Counts records with at least five fields across the whole response, the
                    // skipped first one included; resultcount - 1 is stored as the record's
                    // position (indonpage).
                    var resultcount = 0;
                    int i = 0;
                    // Scanning stops once fewer than 100 unread characters remain; i is advanced
                    // only inside the chunk loop below.
                    while (i < listcontents.Length - 100) {
                        // Processes one chunk and breaks. On an exception, continue re-enters with
                        // i already past the consumed text, so the failed chunk is not parsed
                        // again and the next chunk is read instead.
                        while (true) {
                            try {
                                // Characters are appended one at a time until the text contains
                                // "fixer":, so each chunk ends right after that marker. If the
                                // marker never appears, i reaches the end, the chunk is dropped,
                                // and the outer scan finishes.
                                string results = "";
                                while (!results.Contains("\"fixer\":") && i < listcontents.Length) results += listcontents[i++];
                                // skip if no listings
                                if (!results.Contains("\"fixer\":")) break;
                                // parse
                                results = results.Replace("\"fixer\":", "");
                                // Splits the chunk at each address_data object opening; each piece
                                // is treated as one listing record.
                                var resultbuckets = results.Split(new[] {
                                    "\"address_data\":{", ""
                                }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var entityraw in resultbuckets) {
                                    // Removing the property and address_data openings lets the
                                    // first field of the piece yield a clean name.
                                    var entity = entityraw.Replace("\"property\":{", "").Replace("\"address_data\":{", "");
                                    // Fields are separated on a comma followed by a quote, so a
                                    // comma inside a quoted value stays in that value. Text in the
                                    // form ," inside a value would be cut into a separate field.
                                    var fields = entity.Split(new string[] {
                                        ",\""
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    // not really a listing, no address, skip it
                                    if (fields.Count() < 5) continue;
                                    // The skip happens after the count, so the first real listing
                                    // has resultcount 2 and is stored with indonpage 1.
                                    if (resultcount++ == 0) continue; // ignore the first result, its the group contents (med, avg, low price)
                                    // Set only when a new or changed jobs row is inserted; it
                                    // decides at the end whether the entity's best row moves to
                                    // bestid.
                                    var goodjob = false;
                                    var url = "";
                                    var price = "";
                                    // Stays "unknown" only until the status mapping below, which
                                    // always replaces it.
                                    var status = "unknown";
                                    var mlsstatus = "";
                                    // Id of the jobs row this record's attributes are written to:
                                    // the new row when one is inserted, otherwise the latest
                                    // existing row.
                                    var bestid = "";
                                    var display_type = "";
                                    var type = "";
                                    // Written into the jobs insert before the entity is known; the
                                    // later update on bestid replaces it once an entity id exists.
                                    var entityid = "-99";
                                    var sold_on = "";

                                    // Field/value pairs are collected here and written only after
                                    // the job and entity rows exist, because attribute rows need
                                    // bestid.
                                    var parsedattributes = new DataTable();
                                    parsedattributes.Columns.Add("Field");
                                    parsedattributes.Columns.Add("Value");

                                    // Only the first "type" field that directly follows number,
                                    // street or display is renamed address_type, e.g.
                                    // "street":"Main","type":"St" gives address_type = St. Later
                                    // type fields keep their name.
                                    var first = true;
                                    string lastfieldname = "";
                                    // attributes, visit and save them for later
                                    foreach (var fieldraw in fields) {
                                        // Pieces without a colon cannot be split into a name and a
                                        // value and are skipped.
                                        if (!fieldraw.Contains(':')) continue;
                                        // The name is the text before the first colon, with a
                                        // leading { and the quotes trimmed and then lowercased,
                                        // e.g. {"price_display":"$450,000" gives price_display.
                                        var fieldname = fieldraw.Substring(0, fieldraw.IndexOf(':')).Trim(new[] {
                                            '{'
                                        }).Trim(new[] {
                                            '"'
                                        }).ToLower();
                                        // Parcel fields are dropped entirely and never stored as
                                        // attributes.
                                        if (fieldname == "parcel") continue;
                                        if (first == true && fieldname == "type" &&
                                            (lastfieldname == "number" || lastfieldname == "street" || lastfieldname == "display")) {
                                            first = false;
                                            fieldname = "address_type";
                                        }
                                        lastfieldname = fieldname;

                                        // The value is everything after the first colon, so a
                                        // value holding a colon (such as a time) keeps it. Closing
                                        // braces, quotes and any "},{ left from nested objects are
                                        // removed.
                                        var value = fieldraw.Substring(fieldraw.IndexOf(':') + 1).Trim(new[] {
                                            '}'
                                        }).Trim(new[] {
                                            '"'
                                        }).Replace("\"},{", "");
                                        if (fieldname.ToLower().Contains("unmappedl")) Console.WriteLine("!!");
                                        // The text "unmapped" is removed from the name, so
                                        // unmappedfoo is stored as foo.
                                        fieldname = fieldname.Replace("unmapped", "");
                                        // Assignment order sets the price: price_display always
                                        // overwrites, while the two last_sale_price fields fill
                                        // price only while it is still empty.
                                        if (fieldname == "price_display") price = value;
                                        // This full URL is the key for both the jobs and the
                                        // entities lookups below.
                                        if (fieldname == "url") url = "http://www.redfin.com" + value;
                                        if (fieldname == "mls_status") mlsstatus = value;
                                        if (fieldname == "last_sale_price" && price == "") price = value;
                                        if (fieldname == "last_sale_price_display" && price == "") price = value;
                                        if (fieldname == "display_type") display_type = value;
                                        if (fieldname == "property_type_raw") type = value;
                                        // A last_sale_date that parses as a date is also stored
                                        // under the name sold_on; the raw pair is added by the
                                        // general Add below as well.
                                        if (fieldname == "last_sale_date") {
                                            DateTime outdate;
                                            if (DateTime.TryParse(value, out outdate)) {
                                                sold_on = value;
                                                parsedattributes.Rows.Add(new object[] {
                                                    "sold_on", value
                                                });
                                            }
                                        }
                                        parsedattributes.Rows.Add(new object[] {
                                            fieldname, value
                                        });
                                    }
                                    // The switch is applied first and mlsstates then overrides it.
                                    // "211" first becomes "new" and then "New" from the table,
                                    // while "217", which the table lacks, stays "sold". A code
                                    // found in neither place falls to the else branch, and both of
                                    // its branches set "sold".
                                    switch (mlsstatus) {
                                        case "210":
                                            status = "back on market";
                                            break;
                                        case "211":
                                            status = "new";
                                            break;
                                        case "178":
                                        case "217":
                                            status = "sold";
                                            break;
                                    }
                                    if (mlsstates.ContainsKey(mlsstatus))
                                        status = mlsstates[mlsstatus];
                                    else if (status == "unknown") {
                                        if (display_type == "3" || type == "3" || type == "6")
                                            status = "sold";
                                        else {
                                            status = "sold";
                                        }
                                    }
                                    // clean price
                                    price = price.Replace("$", "").Replace(",", "").Trim();
                                    // decprice serves only as a number check; the stored price
                                    // stays the cleaned text, e.g. "$450,000" becomes "450000".
                                    // Anything unparseable is stored as "0", and the text "Not for
                                    // sale" is also put in front of the status on its own line.
                                    decimal decprice;
                                    if (!decimal.TryParse(price, out decprice)) {
                                        if (price == "Not for sale") status = price + "\r\n" + status;
                                        price = "0";
                                    }
                                    // Fetches only the newest jobs row (highest id) for this URL
                                    // within this info source, so all comparisons are against the
                                    // latest recorded price and status.
                                    var jobrow = GetDataTable("select top 1 * from jobs where url='" + url.Replace("'", "''") +
                                                               "' and infosourceid=" + listid + " order by id desc");
                                    // new job added
                                    if (jobrow.Rows.Count == 0) {
                                        // State 1 marks a URL not seen before for this source. The
                                        // trailing select @@identity returns the new id as the
                                        // only cell, which GetDataTable loads and bestid reads
                                        // from column 0. page is always 1 and projectID always
                                        // '7'.
                                        jobrow =
                                            GetDataTable(
                                                "insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (1,'" +
                                                url.Replace("'", "''") + "','7'," + listid + "," + round + ",1," + (resultcount - 1) + ",'" +
                                                entityid + "','" + price + "','" + status + "');select @@identity");
                                        // The leading number is only the seconds part of the
                                        // current time.
                                        Console.WriteLine(DateTime.Now.Second + ": new $" + price + " - " + resultcount + " - " + status);
                                        bestid = jobrow.Rows[0][0].ToString();
                                        goodjob = true;
                                    } // job url found
                                    else {
                                        // Price and status are compared as text with the stored
                                        // columns, so any difference in formatting counts as a
                                        // change.
                                        bestid = jobrow.Rows[0][0].ToString();
                                        // if price or status have changed create a new job entry but it will likely not be better
                                        if ((status != jobrow.Rows[0]["listingstatus"].ToString()) ||
                                            (price != jobrow.Rows[0]["price"].ToString())) {
                                            // State 3 marks a changed price or status; the new row
                                            // becomes bestid and goodjob is set.
                                            jobrow =
                                                GetDataTable(
                                                    "insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (3,'" +
                                                    url.Replace("'", "''") + "','7'," + listid + "," + round + ",1," + (resultcount - 1) + ",'" +
                                                    entityid + "','" + price + "','" + status + "');select @@identity");
                                            Console.WriteLine(DateTime.Now.Second + ": update $" + price + " - " + resultcount + " - " + status);
                                            goodjob = true;
                                            bestid = jobrow.Rows[0][0].ToString();
                                        } else // no change
                                        {
                                            // State 4 records an unchanged sighting. bestid stays
                                            // the earlier row's id, so this pass's attributes
                                            // update that earlier row and goodjob stays false.
                                            jobrow =
                                                GetDataTable(
                                                    "insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (4,'" +
                                                    url.Replace("'", "''") + "','7'," + listid + "," + round + ",1," + (resultcount - 1) + ",'" +
                                                    entityid + "','" + price + "','" + status + "');select @@identity");
                                            Console.WriteLine(DateTime.Now.Second + ": unchanged $" + price + " - " + resultcount + " - " + status);
                                        }
                                    }
                                    var goodentity = true;
                                    if (goodentity) {
                                        // get entity
                                        var entityrow = GetDataTable("select * from entities where url='" + url.Replace("'", "''") + "'");
                                        // A new entity points at bestid from the start. If the
                                        // insert throws, the exception is ignored and entityid
                                        // stays "-99".
                                        if (entityrow.Rows.Count == 0) {
                                            try {
                                                entityrow =
                                                    GetDataTable("insert into entities (url,bestURLID,state) values ('" +
                                                                 url.Replace("'", "''") + "'," + bestid + ",1); select @@identity");
                                                entityid = entityrow.Rows[0][0].ToString();
                                            } catch (Exception) {
                                                
                                            }
                                        } else {
                                            // For an existing entity, its current best job row
                                            // receives this price and status, even when this pass
                                            // created only an unchanged state-4 row.
                                            entityid = entityrow.Rows[0]["id"].ToString();
                                            ExecuteSQL("update jobs set price='" + price.Replace("'", "''") + "',listingstatus='" +
                                                       status.Replace("'", "''") + "' where id=" + entityrow.Rows[0]["besturlid"]);
                                        }
                                        // Links the job to its entity, replacing the value written
                                        // at insert time.
                                        ExecuteSQL("update jobs set forentityid='" + entityid + "' where id=" + bestid);
                                    }
                                    // Loaded once per record and filtered in memory below, so a
                                    // field name repeated within one record takes the insert
                                    // branch each time.
                                    var attvals = GetDataTable("select * from  JobsAttributesValues where jobid=" + bestid);
                                    foreach (DataRow attribute in parsedattributes.Rows) {
                                        var attid = "";
                                        // Cache hits skip the AttributeTypes query. Listing and
                                        // search_result_clusters are never added to the cache, so
                                        // they are always skipped by the checks below.
                                        if (attributetypeids.ContainsKey(attribute["Field"].ToString()))
                                            attid = attributetypeids[attribute["Field"].ToString()];
                                        else {
                                            if (attribute["Field"].ToString() == "listing") continue;
                                            if (attribute["Field"].ToString() == "search_result_clusters") continue;
                                            var atttablerow =
                                                GetDataTable("select * from AttributeTypes where name='" +
                                                             attribute["Field"].ToString().Replace("'", "''") + "'");
                                            // A missing type is inserted and read back by name to
                                            // get its ID, which is then cached for every later
                                            // record.
                                            if (atttablerow.Rows.Count == 0) {
                                                ExecuteSQL("insert into AttributeTypes (name) values('" +
                                                           attribute["Field"].ToString().Replace("'", "''") + "')");
                                                atttablerow =
                                                    GetDataTable("select * from AttributeTypes where name='" +
                                                                 attribute["Field"].ToString().Replace("'", "''") + "'");
                                            }
                                            attid = atttablerow.Rows[0]["ID"].ToString();
                                            attributetypeids.Add(attribute["Field"].ToString(), attid);
                                        }
                                        // Surrounding whitespace and trailing CR/LF are removed
                                        // before the value is stored.
                                        var attvalue = attribute["Value"].ToString().Trim().TrimEnd(new[] {
                                            '\r', '\n'
                                        }).Trim();
                                        // Values made only of quotes, backslashes, apostrophes and
                                        // spaces are not stored, e.g. a value of two quote marks
                                        // is skipped.
                                        if (attvalue.Replace("\"", "").Replace("\\", "").Replace("'", "").Replace(" ", "") == "") continue;
                                        // Update versus insert is decided per attribute type: an
                                        // existing row for this job gets the new value and a fresh
                                        // datecreated, otherwise a row is added.
                                        var row = attvals.Select("attributetypeid=" + attid);
                                        if (row.Count() > 0)
                                            ExecuteSQL("update jobsattributesvalues set value='" + attvalue.Replace("'", "''") +
                                                       "',datecreated=getdate() where id=" + row[0]["id"]);
                                        else
                                            ExecuteSQL("insert into jobsattributesvalues (attributetypeid,jobid,value) values(" +
                                                       attid + "," + bestid + ",'" + attvalue.Replace("'", "''") + "')");
                                    }
                                    // if this job is the best update the listing entity
                                    if (goodjob) {
                                        // Only a newly inserted job (state 1 or 3) becomes the
                                        // entity's best row, and the entity is set to state 3.
                                        ExecuteSQL("update entities set state=3,besturlid=" + bestid + " where id=" + entityid);
                                    }
                                    Console.WriteLine(url);
                                }
                            } catch (Exception e) {
                                // Any failure in a chunk prints its message and moves on to the
                                // next chunk.
                                Console.WriteLine(e.Message);
                                continue;
                            }
                            break;
                        }
                    }
                    // Every URL except this one triggers the notification. Spaces become + and &
                    // becomes %26, so the whole URL arrives as a single list value. This call is
                    // outside any try, so an exception here ends the program.
                    if (list != "http://www.redfin.com/stingray/do/cacheable-gis-search?disp_mode=M&lat=33.43481395501595&long=-117.40255536675198&market=socal&sf=&sold_within_days=10&v=8&zoomLevel=7&pkg=-&status=131&time_on_market_range=-&v=8&num_homes=1500000&sp=t&al=3") {
                        new WebClient().DownloadString(processor + "?action=listrunended&list=" + list.Replace(" ", "+").Replace("&", "%26"));
                    }
                    // Console banner marking the end of one URL's processing.
                    Console.WriteLine("===============================================");
                    Console.WriteLine("================= END =========================");
                    Console.WriteLine("===============================================");
                    Console.WriteLine(list);
                    Console.WriteLine("===============================================");
                }
            }
        }


        /// <summary>
        /// Default connection string, used unless Main receives a first argument.
        /// </summary>
        static string connectionString = @"Data Source=.\;Initial Catalog=GCrawlerProduction;Persist Security Info=True;User ID=sa;Password=<password>";

        /// <summary>
        /// Status-code-to-label map, filled in Main from mlss before any record is parsed.
        /// </summary>
        static Dictionary<string, string> mlsstates = new Dictionary<string, string>();

        /// <summary>
        /// One "code TAB label" pair per line. The codes are compared as strings with the
        /// mls_status field values, so they must match that text exactly.
        /// </summary>
        static string
            mlss = @"1	Active
4	Active
5	Pending With Release
6	Pending Without Release
9	Active
10	Contingent (Show)
11	Contingent (Release)
46	Active
63	Active
64	Active
65	Contingent - Show
66	Active
67	Active
68	Active
69	Contingent (Kick Out)
72	Active
73	Back On Market
74	Extended
75	New
76	Price Changed
77	Reactivated
78	Under Agreement
83	Active
84	Back On Market
85	Contingent
86	New
87	Price Change
88	Reactivated
93	Pending
95	Sold
97	Pending
98	Sold
116	Pending
118	Sold
126	Sold
137	Closed Sale
139	Pending
142	Sold
148	Contingent (No Kick Out)
149	Active
150	Backup Offers Accepted
161	Active
162	Conditional Contract
164	Closed
168	Pending
178	Closed
180	Listing Extended
181	New
182	Price Change
184	Under Contract
186	Contingent
192	Sold
209	Active
210	Back On Market
211	New
212	Contingent with Kickout
223	Active
225	Contingent - Due Diligence
226	Contingent (Kick Out)
227	Contingent - Other
229	Pending
232	Contract
235	Sold
244	Active
245	Back On Market
246	Contingent
247	New
248	Price Change
249	Sold
250	Pending
252	Pending - Show for Backups
253	Pending - Subject to Lender Approval
257	Active (Accepted Offer to Purchase)
258	Back On Market (Accepted Offer to Purchase)
259	Extended (Accepted Offer to Purchase)
260	New (Accepted Offer to Purchase)
261	Price Changed (Accepted Offer to Purchase)
262	Reactivated (Accepted Offer to Purchase)
263	Active (Kick-Out/Right of First Refusal)
269	Back On Market
270	Pending Bank Approval (Short Sale)
271	Pending Approval
282	Active
283	Contingent
292	Closed
293	Pending
298	Active
300	Active with Contingencies
302	Contingent
303	Pending - Backup Offer Requested
304	Pending Feasibility
305	Pending Inspection
308	Pending Existing Lender Approval
309	Active
311	Active Contingent
313	Active Kick-Out
314	Active Option Contract
316	Sold
320	Active
324	Pending
325	Sold
328	Active
329	Active Contingent
330	Pending
331	Pending - Taking Backups
332	Pending - Over 4 Months
333	Sold
337	Sold
338	Active
342	Active - Backup
343	Active - First Right
344	Active
347	Under Contract
350	Pending
351	Sold
355	Contingent Offer
356	Exclusive Agency
357	Exclusive Right
362	Pending Offer
363	Closed
371	Active No-Show
374	Active
377	Sold
380	Pending
385	Foreclosure
386	Contingent (No Show)
387	Pending Short Sale
388	Contingent - Short Sale
390	Contingent - Probate
394	Short Sale Pending";



        /// <summary>
        /// Performs the sql query then returns a resulting set of data
        /// </summary>
        /// <param name="sql">sql command to execute</param>
        /// <returns>a dataset of the resulting returned data</returns>
        public static DataSet GetDataSet(string sql) {
            // Tries up to ten times with a new connection each time; every failure is stored and
            // the loop retries. Only after the tenth failure is the last exception rethrown. The
            // result is a DataSet holding one table named "Results".
            var count = 10;
            // With count starting at 10 the loop always runs, so this placeholder is always
            // replaced before it could be thrown.
            var lastexception = new Exception("none");
            while (count-- > 0) {
                try {
                    using (SqlConnection cnn = new SqlConnection(connectionString)) {
                        using (SqlCommand cmd = new SqlCommand(sql, cnn)) {
                            try {
                                // The adapter runs the command on this already opened connection
                                // and fills the table from its first result.
                                cnn.Open();
                                // use data adapter to populate dataset
                                var da = new SqlDataAdapter();
                                var ds = new DataSet();
                                da.SelectCommand = cmd;
                                // fill the dataset
                                da.Fill(ds, "Results");
                                cnn.Close();
                                return ds;
                            } catch (Exception exception) {
                                lastexception = exception;
                            }
                        }
                    }
                } catch (Exception exception) {
                    lastexception = exception;
                }
            }
            // Rethrowing the stored exception object resets its stack trace to this line.
            throw lastexception;
        }

        /// <summary>
        /// Performs the sql query then returns a resulting set of data
        /// </summary>
        /// <param name="sql">sql command to execute</param>
        /// <returns>a table of the resulting returned data</returns>
        public static DataTable GetDataTable(string sql) {
            // Returns the first result set of the command as a DataTable. It makes up to ten
            // attempts with a new connection each, and the last failure is also written to the
            // eventlog table.
            var count = 10;
            var lastexception = new Exception("none");
            while (count > 0) {
                count--;
                try {
                    using (SqlConnection cnn = new SqlConnection(connectionString)) {
                        using (SqlCommand cmd = new SqlCommand(sql, cnn)) {
                            try {
                                cnn.Open();
                                // Each attempt may run for up to 120 seconds, so ten failing
                                // attempts can take about twenty minutes.
                                cmd.CommandTimeout = 120;

                                // For "insert ...; select @@identity" the insert yields no result
                                // set, so the loaded table holds the identity value in row 0,
                                // column 0.
                                using (var dr = cmd.ExecuteReader()) {
                                    var table = new DataTable();
                                    table.Load(dr);
                                    cnn.Close();
                                    return table;
                                }
                            } catch (Exception exception) {
                                lastexception = exception;
                                // count is decremented before the attempt, so 0 here means the
                                // tenth attempt failed. The message, the SQL and the stack trace
                                // are logged with quotes doubled. If that logging throws, the
                                // outer catch stores the logging error, and that error is the one
                                // rethrown.
                                if (count == 0) {
                                    var error = exception.Message + "\r\n" + sql + "\r\n" +
                                                exception.StackTrace;
                                    using (var cnn2 = new SqlConnection(connectionString)) {
                                        using (
                                            SqlCommand cmd2 =
                                                new SqlCommand(
                                                    "insert into eventlog ([event]) values('err: " + error.Replace("'", "''") + "')",
                                                    cnn2)) {
                                            cnn2.Open();
                                            cmd2.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception exception) {
                    lastexception = exception;
                }
            }
            // Thrown only after all ten attempts have failed.
            throw lastexception;
        }


        /// <summary>
        /// Runs a command whose results are not needed, with the same ten-attempt retry, 120-second
        /// timeout and eventlog record of the final failure as GetDataTable.
        /// </summary>
        public static void ExecuteSQL(string sql) {
            var count = 10;
            var lastexception = new Exception("none");
            while (count > 0) {
                count--;
                try {
                    using (SqlConnection cnn = new SqlConnection(connectionString)) {
                        using (SqlCommand cmd = new SqlCommand(sql, cnn)) {
                            try {
                                cmd.CommandTimeout = 120;

                                cnn.Open();

                                // The affected-row count is ignored, so an update matching no rows
                                // still counts as success.
                                cmd.ExecuteNonQuery();
                                return;
                            } catch (Exception exception) {
                                lastexception = exception;
                                // Same final-attempt rule as in GetDataTable: only the tenth
                                // failure is written to eventlog.
                                if (count == 0) {
                                    var error = exception.Message + "\r\n" + sql + "\r\n" +
                                                exception.StackTrace;
                                    using (var cnn2 = new SqlConnection(connectionString)) {
                                        using (
                                            SqlCommand cmd2 =
                                                new SqlCommand(
                                                    "insert into eventlog ([event]) values('err: " + error.Replace("'", "''") + "')",
                                                    cnn2)) {
                                            cnn2.Open();
                                            cmd2.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception exception) {
                    lastexception = exception;
                }
            }
            // Reached only after ten failures; callers in Main do not catch it inside the download
            // loop, so it surfaces to the chunk handler.
            throw lastexception;
        }
    }
}
