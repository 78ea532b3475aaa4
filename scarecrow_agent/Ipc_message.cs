/*
 * Plain data holder for an interprocess message, with a version, an error flag, a type, an action
 * and a text body.
 */
namespace scarecrow_agent
{
    class Ipc_message
    {
        public int Version { get; set; }
        public bool error { get; set; }

        public string Type { get; set; }

        public string Action { get; set; }

        public string Body { get; set; }


        public Ipc_message()
        {

        }
    }
}
