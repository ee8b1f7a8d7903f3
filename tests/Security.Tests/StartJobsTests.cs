namespace Security.Tests
{
    public class StartJobsTests
    {
        [Fact]
        public void ReadyGivesTheFirstModel()
        {
            using var client = StandIn.Client();

            var output = client.Ui("--wait", "1", "ready:[false,null]");

            Assert.Contains(output, l => l.StartsWith("notify setModel ") && l.Contains("\"view\":\"Setup\""));
            Assert.Contains("reply ready null", output);
        }
    }
}
