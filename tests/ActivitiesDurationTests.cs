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
        private readonly Guid caseId;

        public ActivitiesDurationTests()
        {
            caseId = host.Service.Create(new Entity("incident"));
        }

        private Entity CreateActivity(string logicalName, EntityReference regarding, int? duration, int depth = 1)
        {
            var activity = new Entity(logicalName) { ["regardingobjectid"] = regarding };
            if (duration.HasValue)
                activity["actualdurationminutes"] = duration.Value;
            host.Execute(plugin, "Create", logicalName, host.Service.Create(activity), depth);
            return activity;
        }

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
            Assert.Equal(45, SummaryDuration(caseId));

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

            Assert.Null(SummaryDuration(caseId));
        }

        [Fact]
        public void ActivitiesWithoutDuration_GiveZero()
        {
            CreateActivity("task", new EntityReference("incident", caseId), null);

            Assert.Equal(0, SummaryDuration(caseId));
        }

        [Fact]
        public void Failure_IsThrownAsInvalidPluginExecutionException()
        {
            Assert.Throws<InvalidPluginExecutionException>(() => host.Execute(plugin, "Create", "task", Guid.NewGuid()));
        }
    }
}
