// Talks HTTP to the started program (bash run.sh test starts it); base address from TELVIREN_URL.
using System.Text;
using System.Text.Json;
using Xunit;

namespace Json_API_TelviRen.Tests
{
    public class ApiTests
    {
        private const string ApiKey = "TelviRenDemoKey";
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("TELVIREN_URL") ?? "http://127.0.0.1:8080/") };

        /// <summary>
        /// Fails the test unless the status code is a success, and otherwise returns the body
        /// parsed as JSON. Every call blocks on .Result, so the tests run their requests one at a
        /// time.
        /// </summary>
        private static JsonElement Post(string path, object body)
        {
            HttpResponseMessage objResponse = Client.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
            Assert.True(objResponse.IsSuccessStatusCode, path + " answered " + objResponse.StatusCode);
            return JsonDocument.Parse(objResponse.Content.ReadAsStringAsync().Result).RootElement;
        }

        /// <summary>
        /// Joins the first two items of the answer's Message array with ": ". For example, "OK" and
        /// "Data found." give "OK: Data found.", the form that every test compares against.
        /// </summary>
        private static string Message(JsonElement objAnswer)
        {
            return objAnswer.GetProperty("Message")[0].GetString() + ": " + objAnswer.GetProperty("Message")[1].GetString();
        }

        [Fact]
        public void HomePostAnswersFullName()
        {
            JsonElement objAnswer = Post("api/Home", new { Name = "Ann" });
            Assert.Equal("Ann", objAnswer.GetProperty("Name").GetString());
            Assert.Equal("Ann is my name", objAnswer.GetProperty("FullName").GetString());
        }

        [Fact]
        public async Task HelpPageAnswersWithItsForm()
        {
            HttpResponseMessage objResponse = await Client.GetAsync("help_doc.aspx");
            string page = await objResponse.Content.ReadAsStringAsync();
            Assert.True(objResponse.IsSuccessStatusCode, page);
            Assert.Contains("id=\"form1\"", page);
            Assert.Contains("api/Execute", page);
        }

        [Fact]
        public void ParametersListsTypesAndOutputs()
        {
            JsonElement objAnswer = Post("api/Parameters", new { ApiKey, SP = "PriceOrder" });
            Assert.Equal("OK: Parameters found.", Message(objAnswer));
            string[] parameters = objAnswer.GetProperty("ParameterList").EnumerateArray().Select(p => p.GetProperty("ParameterName").GetString() + " " + p.GetProperty("ParameterType").GetString() + " " + p.GetProperty("OutPutParameter").GetBoolean()).ToArray();
            // The expected order follows the parameters' declared positions. The third field is
            // the OutPutParameter flag, so only @amount is expected to be an output.
            Assert.Equal(new[] { "@customer varchar(50) False", "@price decimal False", "@quantity int False", "@ordered date False", "@amount decimal True" }, parameters);
        }

        [Fact]
        public void ExecuteAnswersComputedTableAndOutput()
        {
            JsonElement objAnswer = Post("api/Execute", new { ApiKey, SP = "AddNumbers", ParameterValues = new[] { new[] { "@a", "5" }, new[] { "@b", "7" } } });
            Assert.Equal("OK: Data found.", Message(objAnswer));
            // Results is expected to hold the procedure's own result set first, then a one-row set
            // whose Output0 column holds the output value.
            Assert.Equal("[[{\"a\":5,\"b\":7,\"total\":12}],[{\"Output0\":12}]]", objAnswer.GetProperty("Results").GetRawText());
        }

        [Fact]
        public void ExecuteKeepsTextDecimalsAndDates()
        {
            JsonElement objAnswer = Post("api/Execute", new { ApiKey, SP = "PriceOrder", ParameterValues = new[] { new[] { "@customer", "Zoë" }, new[] { "@price", "2.50" }, new[] { "@quantity", "12" }, new[] { "@ordered", "2026-01-05" } } });
            Assert.Equal("OK: Data found.", Message(objAnswer));
            // The input "2.50" times 12 is expected back as 30.00, keeping two decimals. The date
            // comes back with a midnight time part, and the non-ASCII "ë" must survive the round
            // trip.
            Assert.Equal("[[{\"customer\":\"Zoë\",\"amount\":30.00,\"ordered\":\"2026-01-05T00:00:00\",\"due\":\"2026-02-04T00:00:00\"}],[{\"Output0\":30.00}]]", objAnswer.GetProperty("Results").GetRawText());
            objAnswer = Post("api/Execute", new { ApiKey, SP = "Greet", ParameterValues = new[] { new[] { "@name", "Zoë" } } });
            Assert.Equal("OK: Data found.", Message(objAnswer));
            Assert.Equal("[[{\"Output0\":\"Hello Zoë\"}]]", objAnswer.GetProperty("Results").GetRawText());
        }

        [Fact]
        public void ErrorsAnswerTheirMessages()
        {
            // Post asserts a success status, so each of these failures must still answer HTTP
            // success and carry the error only in Message.
            Assert.Equal("Error: Invalid Api key.", Message(Post("api/Parameters", new { ApiKey = "nope", SP = "AddNumbers" })));
            Assert.Equal("Error: Api key is requires. You must submit Api key.", Message(Post("api/Parameters", new { ApiKey = "", SP = "AddNumbers" })));
            Assert.Equal("Error: SP is required. You must submit SP.", Message(Post("api/Execute", new { ApiKey, ParameterValues = new string[0][] })));
            Assert.Equal("Error: Invalid SP Name.", Message(Post("api/Parameters", new { ApiKey, SP = "NoSuchProcedure" })));
            // Only Contains is checked here, because the message also carries text around the
            // database's "does not exist" error.
            Assert.Contains("PROCEDURE telviren.NoSuchProcedure does not exist", Message(Post("api/Execute", new { ApiKey, SP = "NoSuchProcedure", ParameterValues = new[] { new[] { "@a", "1" } } })));
        }
    }
}
