extern alias agent;

using scarecrow_gui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace scarecrow_tests
{
    // The agent's IPC jobs, called as the GUI calls them: through Ipc_handler, against the agent's program
    public class Agent_ipc_tests : IClassFixture<Agent_process>
    {
        [Fact]
        public async Task ping_is_answered()
        {
            Assert.True(await Ipc_handler.send_scarecrow_agent_ping());
        }

        [Fact]
        public async Task version_is_the_agents()
        {
            Assert.Equal(agent::scarecrow_agent.Scarecrow_agent.SCARECROW_VERSION, await Ipc_handler.send_get_scarecrow_version());
        }
    }
}
