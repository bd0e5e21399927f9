using System.IO;
using System.Linq;
using Xunit;

namespace RedfinSitter.Tests {
    public class JobsTests {
        // the markets of the program's 20 lists, in their order
        static readonly string[] Markets = {
            "north-carolina", "socal", "dallas", "denver", "houston", "lasvegas", "newyork", "oregon", "philadelphia", "phoenix",
            "sacramento", "sanfrancisco", "seattle", "dc", "atlanta", "austin", "boston", "chicago"
        };

        // four listings a market, at http://www.redfin.com/home/<market index><0-3>: a price and an MLS code from mlss,
        // one not for sale, one with a code of the program's own and one with an unknown code
        static readonly string[,] Kinds = { { "$250,000", "1" }, { "Not for sale", "95" }, { "$300,000", "217" }, { "$310,000", "401" } };
        /// <summary>
        /// Expected[k] is the "price|listingstatus" pair a job should hold for a listing of kind k,
        /// so the not-for-sale listing gets price 0.
        /// </summary>
        static readonly string[] Expected = { "250000|Active", "0|Not for sale\r\nSold", "300000|sold", "310000|sold" };

        static string Listings(params string[] markets) {
            return "market\tnumber\tstreet\ttype\tcity\tstate\tzip\turl\tprice_display\tmls_status\tlast_sale_date\tbeds\tbaths\tsqft\tparcel\tsearch_result_clusters\tlisting\n" +
                   string.Concat(markets.SelectMany(m => Enumerable.Range(0, 4).Select(k => {
                       // Numbers are the market's index times ten plus the kind, so denver, at
                       // index 3, gets 30 to 33, and the last digit of a URL gives back its kind.
                       var n = FirstNumber(m) + k;
                       return m + "\t" + n + "\tOak\tSt\tTown\tST\t00001\t/home/" + n + "\t" + Kinds[k, 0] + "\t" + Kinds[k, 1] +
                              "\t2020-01-02\t3\t2\t1500\tlot\tnone\t" + n + "\n";
                   })));
        }

        static int FirstNumber(string market) => System.Array.IndexOf(Markets, market) * 10;

        static string Url(int n) => "http://www.redfin.com/home/" + n;

        [Fact]
        public void ARoundRecordsEachList() {
            using (var run = new Run(Listings(Markets))) {
                run.StartProgram();
                run.Until(() => run.Ends() >= 20);

                Assert.Equal(20, run.Scalar("select count(*) from infosources"));
                var jobs = run.Query("select url, price, listingstatus from jobs where state=1");
                Assert.Equal(80, jobs.Count);
                // For /home/32 the last digit is 2, so that job must read 300000|sold.
                Assert.All(jobs, j => Assert.Equal(Expected[int.Parse(((string)j[0]).Split('/').Last()) % 10], j[1] + "|" + j[2]));

                // There are 80 jobs but only 72 entities, which is 18 markets times four listings,
                // so each URL must get one entity whose best job has the same URL.
                Assert.Equal(72, run.Scalar("select count(*) from entities"));
                Assert.Equal(72, run.Scalar("select count(*) from entities e join jobs j on j.id=e.besturlid and j.url=e.url where e.state=3"));

                var values = run.Query("select t.name, v.value from JobsAttributesValues v join AttributeTypes t on t.id=v.attributetypeid " +
                                       "where v.jobid=(select min(id) from jobs)").ToDictionary(r => (string)r[0], r => (string)r[1]);
                // Of the file's columns, parcel, search_result_clusters and listing are expected
                // to be absent, type to appear as address_type, and sold_on to be added.
                Assert.Equal(new[] { "address_type", "baths", "beds", "city", "last_sale_date", "mls_status", "number", "price_display", "sold_on", "sqft", "state", "street", "url", "zip" },
                    values.Keys.OrderBy(k => k));
                Assert.Equal("St", values["address_type"]);
                Assert.Equal("$250,000", values["price_display"]);
                Assert.Equal(14, run.Scalar("select count(*) from AttributeTypes"));

                // Distinct collapses repeated reports, and exactly 19 must be reported, none of
                // them for the socal list with sold_within_days=10.
                run.Until(() => run.Lines(run.StubOutput).Count(l => l.StartsWith("listrunended ")) >= 19);
                var ended = run.Lines(run.StubOutput).Where(l => l.StartsWith("listrunended ")).Distinct().ToList();
                Assert.Equal(19, ended.Count);
                Assert.DoesNotContain(ended, l => l.Contains("market=socal&sf=&sold_within_days=10&"));
            }
        }

        [Fact]
        public void NextRoundRecordsChangesAndUpdatesValues() {
            var listings = Listings(Markets);
            using (var run = new Run(listings)) {
                run.StartProgram();
                run.Until(() => run.Ends() >= 20);
                // Only /home/170, chicago's first listing, changes price between the first round
                // and the second.
                File.WriteAllText(run.Listings, listings.Replace("/home/170\t$250,000", "/home/170\t$260,000"));
                run.Until(() => run.Ends() >= 40);

                var changed = run.Query("select id, state, price from jobs where url='" + Url(170) + "' order by id");
                // The changed listing must get a second job in state 3 with the new price, and its
                // entity must point at that job; the unchanged /home/171 gets a second job in
                // state 4 instead.
                Assert.Equal(new object[] { 1L, 3L }, changed.Take(2).Select(j => j[1]));
                Assert.Equal("260000", changed[1][2]);
                Assert.Equal(changed[1][0], run.Query("select besturlid from entities where url='" + Url(170) + "'")[0][0]);

                var unchanged = run.Query("select id, state from jobs where url='" + Url(171) + "' order by id");
                Assert.Equal(new object[] { 1L, 4L }, unchanged.Take(2).Select(j => j[1]));
                // Each of the first job's 14 values must hold its datecreated as text.
                var values = run.Query("select datecreated from JobsAttributesValues where jobid=" + unchanged[0][0]);
                Assert.Equal(14, values.Count);
                Assert.All(values, v => Assert.IsType<string>(v[0]));
            }
        }

        [Fact]
        public void MarketWithoutListingsIsRetriedUntilItHasSome() {
            var listings = Listings(Markets);
            // Denver is left out of the first file, so its list gets no listings and the program
            // is expected to print Short response and try again; by the third such line only five
            // lists are recorded.
            using (var run = new Run(Listings(Markets.Where(m => m != "denver").ToArray()))) {
                run.StartProgram();
                run.Until(() => run.Lines(run.ProgramOutput).Count(l => l == "Short response") >= 3);
                Assert.Equal(5, run.Scalar("select count(*) from infosources"));

                File.WriteAllText(run.Listings, listings);
                // With denver back in the file, six ENDs are enough for its list to record
                // /home/30 exactly once.
                run.Until(() => run.Ends() >= 6);
                Assert.Equal(1, run.Scalar("select count(*) from jobs where url='" + Url(30) + "'"));
            }
        }

        [Fact]
        public void FailingStatementIsRetriedThenLogged() {
            using (var run = new Run(Listings(Markets))) {
                run.Query("drop table AttributeTypes");
                run.StartProgram();
                run.Until(() => run.Scalar("select count(*) from eventlog") > 0);

                var logged = (string)run.Query("select [event] from eventlog")[0][0];
                Assert.StartsWith("err: SQLite Error 1: 'no such table: AttributeTypes'", logged);
                Assert.Contains("select * from AttributeTypes where name='number'", logged);
                // the stand-in prints each failure; its output may come in after the row is seen
                run.Until(() => run.Lines(run.StubOutput).Count(l => l.Contains("no such table: AttributeTypes")) >= 10);
                // after the tenth try the error surfaces: the program prints it and the list run still ends
                run.Until(() => run.Ends() >= 1);
                Assert.Contains("no such table: AttributeTypes", string.Join("\n", run.Lines(run.ProgramOutput)));
            }
        }
    }
}
