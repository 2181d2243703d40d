/*
 * Checks how CRMHelper retries failed server calls. Each test uses CrmService.FailNextCalls to
 * make the next calls fault with a given detail text, times the helper call with a stopwatch, and
 * then checks both the outcome and the elapsed time. The time windows encode the expected waits:
 * one retry takes about ten seconds, and six retries take about sixty. Dispose sets the fault
 * count back to zero, so faults a test did not use up cannot reach the next test.
 */
using System;
using System.Diagnostics;
using System.Web.Services.Protocols;
using Crm.CrmService;
using Xunit;

// The stand-in server's fault switch is shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Crm.Helper.Tests
{
    public class RetryTests : IDisposable
    {
        private readonly CRMHelper crm = TestServer.Connect();
        private readonly Stopwatch watch = new Stopwatch();

        public void Dispose()
        {
            // Runs after each test, including failed ones, because xUnit disposes the class
            // instance per test.
            CrmService.CrmService.FailNextCalls(0, null);
        }

        private Guid CreateContact()
        {
            return crm.CallCRMMethod(new contact { emailaddress1 = "retry@example.org" }, TypeOfCRMRequest.Create);
        }

        [Fact]
        public void ATransientFaultIsRetriedOnceAndTheCallSucceeds()
        {
            Guid id = CreateContact();
            // The test names treat this text as transient, so the helper should wait and retry.
            CrmService.CrmService.FailNextCalls(1, "Generic SQL Error.");
            watch.Start();

            crm.CallCRMDelete("contact", id);

            // With one fault and then success, 10 to 19 seconds means one wait of about ten
            // seconds. The read that follows throws because the retried delete went through.
            Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(19));
            Assert.Throws<SoapException>(() => crm.GetSingleData("contact", id.ToString()));
        }

        [Fact]
        public void ASeventhTransientFaultInARowIsRethrown()
        {
            CrmService.CrmService.FailNextCalls(7, "Generic SQL Error.");
            watch.Start();

            SoapException fault = Assert.Throws<SoapException>(() => CreateContact());

            Assert.Equal("Generic SQL Error.", fault.Detail.InnerText);
            // Seven faults in a row give six waits of about ten seconds, which is 60 seconds,
            // before the seventh fault is rethrown unchanged.
            Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(69));
        }

        [Fact]
        public void AnyOtherFaultIsRethrownAtOnce()
        {
            Guid id = CreateContact();
            CrmService.CrmService.FailNextCalls(1, "SecLib::AccessCheckEx failed.");
            watch.Start();

            SoapException fault = Assert.Throws<SoapException>(() => crm.GetDynamicEntity("contact", id.ToString()));

            Assert.Equal("SecLib::AccessCheckEx failed.", fault.Detail.InnerText);
            // Under five seconds proves that no retry wait took place for a fault that is not
            // transient.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }
    }
}
