/*
 * Runs the activity-duration plug-in through the in-memory PluginHost and checks the summary it
 * writes on the case. Each test starts with a fresh host holding one incident. CreateActivity
 * stores an activity regarding that incident and runs the plug-in for its Create. The assertions
 * then read talvotix_summaryduration from the stored record. Interleaved wraps the plug-in so that
 * a second run can happen in the middle of the first, which checks that one plug-in instance keeps
 * no state from one run to the next.
 */
using System;
using CrmPluginHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The activity-duration plug-in, run by the plug-in host stand-in as CRM runs it.
    /// </summary>
    public class ActivitiesDurationTests
    {
        private readonly PluginHost host = new PluginHost();
        private readonly IPlugin plugin = new CaseRelated_ActivitiesDuration.Task();
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test gets its own
        /// host, its own plug-in instance and its own case.
        /// </summary>
        private readonly Guid caseId;

        public ActivitiesDurationTests()
        {
            caseId = host.Service.Create(new Entity("incident"));
        }

        private Entity CreateActivity(string logicalName, EntityReference regarding, int? duration, int depth = 1, Action interleaved = null)
        {
            var activity = new Entity(logicalName) { ["regardingobjectid"] = regarding };
            if (duration.HasValue)
                activity["actualdurationminutes"] = duration.Value;
            // The activity is stored first, so the id the plug-in receives already names a stored
            // record.
            host.Execute(interleaved == null ? plugin : new Interleaved(plugin, interleaved), "Create", logicalName, host.Service.Create(activity), depth);
            return activity;
        }

        /// <summary>
        /// Runs the plug-in on its host's services, and runs another action, such as a second run
        /// on the same plug-in instance, when the plug-in asks for the tracing service, after it has
        /// made its organization service.
        /// </summary>
        private class Interleaved : IPlugin, IServiceProvider
        {
            private readonly IPlugin plugin;
            private readonly Action between;
            /// <summary>
            /// This is set on each Execute, so every service request made during a run goes to the
            /// host of that run.
            /// </summary>
            private IServiceProvider host;

            public Interleaved(IPlugin plugin, Action between)
            {
                this.plugin = plugin;
                this.between = between;
            }

            public void Execute(IServiceProvider serviceProvider)
            {
                host = serviceProvider;
                plugin.Execute(this);
            }

            public object GetService(Type serviceType)
            {
                // The interleaved action runs before the tracing service is handed over, so the
                // second run happens while the first is still in progress.
                if (serviceType == typeof(ITracingService))
                    between();
                return host.GetService(serviceType);
            }
        }

        /// <summary>
        /// GetAttributeValue&lt;object&gt; returns null when the attribute is absent, so a case
        /// that was never written asserts as Null.
        /// </summary>
        private object SummaryDuration(Guid id)
        {
            return host.Service.Records[id].GetAttributeValue<object>("talvotix_summaryduration");
        }

        [Fact]
        public void CreateAndUpdate_WriteTheSumOfTheCaseActivities()
        {
            var regarding = new EntityReference("incident", caseId);
            CreateActivity("task", regarding, 30);
            Entity call = CreateActivity("phonecall", regarding, 15);
            // 30 minutes for the task plus 15 for the phone call gives 45.
            Assert.Equal(45, SummaryDuration(caseId));

            // call is the same instance the in-memory service stored, so changing it here changes
            // the stored record, and the Update run then sums 30 + 20 = 50.
            call["actualdurationminutes"] = 20;
            host.Execute(plugin, "Update", "phonecall", call.Id);

            Assert.Equal(50, SummaryDuration(caseId));
        }

        [Fact]
        public void ActivityRegardingAnotherEntity_LeavesEverythingUntouched()
        {
            Guid accountId = host.Service.Create(new Entity("account"));

            CreateActivity("task", new EntityReference("account", accountId), 30);

            Assert.Null(SummaryDuration(accountId));
            Assert.Null(SummaryDuration(caseId));
        }

        [Fact]
        public void DepthAboveOne_DoesNothing()
        {
            CreateActivity("task", new EntityReference("incident", caseId), 30, depth: 2);

            // At depth 2 the plug-in must skip its work, so the summary is never written.
            Assert.Null(SummaryDuration(caseId));
        }

        [Fact]
        public void ActivitiesWithoutDuration_GiveZero()
        {
            CreateActivity("task", new EntityReference("incident", caseId), null);

            // The in-memory query returns no alias when no activity has a duration, and the
            // plug-in must still write 0 in that case.
            Assert.Equal(0, SummaryDuration(caseId));
        }

        [Fact]
        public void RunsInterleavedOnOnePluginInstance_EachUseTheirOwnHostsService()
        {
            var other = new PluginHost();
            Guid otherCaseId = other.Service.Create(new Entity("incident"));
            Guid otherActivityId = other.Service.Create(new Entity("task") { ["regardingobjectid"] = new EntityReference("incident", otherCaseId), ["actualdurationminutes"] = 10 });

            // The other host's run takes place in the middle of this one, and each case must
            // receive only the sum from its own host (30 here, 10 there).
            CreateActivity("task", new EntityReference("incident", caseId), 30, interleaved: () => other.Execute(plugin, "Create", "task", otherActivityId));

            Assert.Equal(30, SummaryDuration(caseId));
            Assert.Equal(10, other.Service.Records[otherCaseId]["talvotix_summaryduration"]);
        }

        [Fact]
        public void Failure_IsThrownAsInvalidPluginExecutionException()
        {
            // No record exists under a fresh id, and the in-memory service throws
            // InvalidOperationException when asked for it; the plug-in must report that failure as
            // InvalidPluginExecutionException.
            Assert.Throws<InvalidPluginExecutionException>(() => host.Execute(plugin, "Create", "task", Guid.NewGuid()));
        }
    }
}
