using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Serilog;
using Serilog.Events;
using Scarecrow;



namespace scarecrow_agent
{

    
    [SupportedOSPlatform("windows")]
    public class Ipc_server
    {
        private bool exit_flag;

        public async Task ipc_start()
        {
            exit_flag = false;

            PipeSecurity pipeSecurity = new PipeSecurity();
            
            // Deny network access to the pipe
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Deny));

            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));

            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Name,
                    PipeAccessRights.FullControl, AccessControlType.Allow));

            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // Create the named pipe server with security settings
            
            var pipe_stream_server =
          NamedPipeServerStreamAcl.Create("scarecrow_ipc_server", PipeDirection.InOut, 10,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous, 
                0, 0,
                pipeSecurity,System.IO.HandleInheritability.None,0 );
            while (true) {
                // wait for IPC connection
                await pipe_stream_server.WaitForConnectionAsync();

                var reader = new StreamReader(pipe_stream_server);
                var writer = new StreamWriter(pipe_stream_server) { AutoFlush = true };

                try {
                    string receivedMessage = await reader.ReadLineAsync();

                    // Process the received message and get a response message
                    string responseMessage = ipc_message_handler(receivedMessage);

                    // Send the response message back to the client
                    await writer.WriteLineAsync(responseMessage);
                    await writer.FlushAsync();

                    // Wait for the stream to be flushed and then disconnect
                    pipe_stream_server.WaitForPipeDrain();
                    if (pipe_stream_server.IsConnected)
                    {
                        pipe_stream_server.Disconnect();
                    }
                } catch (IOException e) {
                    // the client closed the pipe before the exchange was over: drop it and wait for the next one
                    Scarecrow_agent.my_scarecrow.LogOutput(this, $"IPC client went away: {e.Message}", Scarecrow.LogLevelType.Warning);
                    pipe_stream_server.Disconnect();
                }

                if (exit_flag == true)
                {
                    // hard end of agent was requested

                    Scarecrow_agent.my_scarecrow.LogOutput(this, "Application stopping received. Issuing stop & complete exit of scarecrow. Goodbye!", Scarecrow.LogLevelType.Debug);
                    Scarecrow_agent.my_scarecrow.stop();
                    Environment.Exit(0);
                }
            }
        }

        // handle incoming IPC event*
        private string ipc_message_handler(string received_message_json)
        {
            //deserialize the incoming json string to a ipc_message object
            Ipc_message failed_message = new Ipc_message();
            failed_message.Version = 1;
            failed_message.error = true;
            failed_message.Type = Ipc_message_type.response;
            failed_message.Action = Ipc_action.response;
            failed_message.Body = "oi! wtf you doing?";

            Ipc_message received_message = new Ipc_message();

            try {
                received_message = System.Text.Json.JsonSerializer.Deserialize<Ipc_message>(received_message_json);
            } catch (Exception e) {
                //send warning message
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"unable to deserialise message. Whats going on... {e}", Scarecrow.LogLevelType.Error);

                return (System.Text.Json.JsonSerializer.Serialize(failed_message));
            }
            //send error response if we cant decipher the message meaning we had difficulty desiianlizing the message

            try {
                switch (received_message.Action)
                {
                    case Ipc_action.ping:
                        var pong = message_handler_ping(received_message);
                        return (JsonSerializer.Serialize(pong));

                    case Ipc_action.start:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);
                        var start_response = message_handler_start(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(start_response)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(start_response));

                    case Ipc_action.stop:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);
                        var stop_response = message_handler_stop(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(stop_response)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(stop_response));

                    case Ipc_action.is_running:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        Ipc_message is_running_response = message_handler_is_running(received_message);

                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(is_running_response)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(is_running_response));

                    case Ipc_action.exit:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var exit_message = message_handler_exit(received_message);

                        exit_flag = true;

                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(exit_message)}", Scarecrow.LogLevelType.Debug);
                        return (JsonSerializer.Serialize(exit_message));

                    case Ipc_action.list_processes:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var running_process_list = message_handler_list_processes(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(running_process_list)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(running_process_list));

                    case Ipc_action.list_registry:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var running_registry_list = message_handler_list_registry(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(running_registry_list)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(running_registry_list));

                    case Ipc_action.get_license_level:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var licence_level = message_handler_get_license_level(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(licence_level)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(licence_level));

                    case Ipc_action.get_license_type:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var licence_type = message_handler_get_license_type(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(licence_type)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(licence_type));

                    case Ipc_action.get_license_token:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var licence_token = message_handler_get_license_token(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, "sending response back to client: license token (redacted)", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(licence_token));

                    case Ipc_action.get_license_issued_to:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var licence_issued_to = message_handler_get_license_issued_to(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(licence_issued_to)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(licence_issued_to));

                    case Ipc_action.set_license_token:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, "Received data: set_license_token request (token redacted)", Scarecrow.LogLevelType.Debug);

                        var set_licence_token = message_handler_set_license_token(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(set_licence_token)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(set_licence_token));
                        
                    case Ipc_action.is_autostart_enabled:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var is_autostart_enabled_message = message_handler_is_autostart_enabled(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(is_autostart_enabled_message)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(is_autostart_enabled_message));
                        
                        
                    case Ipc_action.set_autostart_off:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var set_autostart_off_message = message_handler_set_autostart_off(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(set_autostart_off_message)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(set_autostart_off_message));
                    
                    case Ipc_action.set_autostart_on:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var set_autostart_on_message = message_handler_set_autostart_on(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(set_autostart_on_message)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(set_autostart_on_message));
                        
                    case Ipc_action.get_version:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Received data: {received_message_json}", Scarecrow.LogLevelType.Debug);

                        var get_version_message = message_handler_get_version(received_message);
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"sending response back to client: {JsonSerializer.Serialize(get_version_message)}", Scarecrow.LogLevelType.Debug);

                        return (JsonSerializer.Serialize(get_version_message));
                        
                    default:
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Error, Action type {received_message.Action} has no event handler", Scarecrow.LogLevelType.Error);

                        return (JsonSerializer.Serialize(failed_message));
                }
            } catch (Exception e) {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Unable to parse IPC message: {e}", Scarecrow.LogLevelType.Error);
                return (JsonSerializer.Serialize(failed_message));
            }
        }

        private static Ipc_message message_handler_ping(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
                Body = "pong",
            };
            return response;
        }

        private static Ipc_message message_handler_start(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;
            response.Body = "scarecrow started";
            Scarecrow_agent.my_scarecrow.start();
            return (response);
        }

        private static Ipc_message message_handler_stop(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;
            response.Body = "scarecrow stopped";
            Scarecrow_agent.my_scarecrow.stop();
            return (response);
        }

        private static Ipc_message message_handler_is_running(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;


            if(Scarecrow_agent.my_scarecrow.is_running == true)
            {
                response.Body = "true";
            }
            else
            {
                response.Body = "false";
            }

            return (response);
        }

        private static Ipc_message message_handler_exit(Ipc_message received_message)
        {
            // This call to gracefully stop scarecrow. It is returned to the calling IPC client
            // and will likely be used during an atempted application termination.

            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;
            response.Body = "goodbye";

            System.Diagnostics.Trace.WriteLine("ipc_server: Exit message received. Terminating agent.", "Agent (info)");

            return (response);
        }

        private static Ipc_message message_handler_list_processes(Ipc_message received_message)
        {
            // Handles IPC call to list all loaded processes

            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response
            };
            var running_processes = Scarecrow_agent.my_scarecrow.process_manager.get_running_process_names();
            var json_message = System.Text.Json.JsonSerializer.Serialize(running_processes);

            response.Body = json_message;
            return (response);
        }

        private static Ipc_message message_handler_list_registry(Ipc_message received_message)
        {
            // Handles IPC call to list all loaded childs in the registry

            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
                Body = "pong!"
            };

            var running_registry_entries = Scarecrow_agent.my_scarecrow.registry_manager.get_running_registry_artifacts();
            var json_message = System.Text.Json.JsonSerializer.Serialize(running_registry_entries);

            response.Body = json_message;
            return (response);
        }

        private static Ipc_message message_handler_get_license_level(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
            };
            var licence_level = Scarecrow_agent.my_scarecrow.license_manager.get_license_level();
            response.Body = licence_level;
            return (response);
        }

        private static Ipc_message message_handler_get_license_type(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
            };
            var license_type = Scarecrow_agent.my_scarecrow.license_manager.get_license_type();
            response.Body = license_type;
            return (response);
        }

        private static Ipc_message message_handler_get_license_issued_to(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
            };
            var license_issued_to = Scarecrow_agent.my_scarecrow.license_manager.get_license_issued_to();
            response.Body = license_issued_to;
            return (response);
        }

        private static Ipc_message message_handler_get_license_token(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
            };
            var license_token = Scarecrow_agent.my_scarecrow.license_manager.get_license_token();
            response.Body = license_token;
            return (response);
        }

        private static Ipc_message message_handler_set_license_token(Ipc_message received_message)
        {
            System.Diagnostics.Trace.WriteLine("ipc_server: setting new License token", "Agent (info)");

            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;

            var new_license_token = received_message.Body;

            if (Scarecrow_agent.my_scarecrow.license_manager.set_license_token(new_license_token))
            {
                response.error = false;
            }
            else
            {
                response.error = true;
                response.Body = "failed";
            }
            return (response);
        }

        private static Ipc_message message_handler_is_autostart_enabled(Ipc_message received_message)
        {

            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;
            
            if(Autostart.does_startup_task_exists() == true)
            {
                response.Body = "true";
            }
            else
            {
                response.Body = "false";
            }
            
            return (response);
        }
        
        
        private static Ipc_message message_handler_set_autostart_on(Ipc_message received_message)
        {
            System.Diagnostics.Trace.WriteLine("ipc_server: Enabling autostart", "Agent (info)");
            
            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;
            
            if(Autostart.enable_auto_start() == true)
            {
                response.Body = "autostart_on";
            }
            else
            {
                response.error = true;
                response.Body = "error";
                
                
            }
            return (response);
        }
        
        private static Ipc_message message_handler_set_autostart_off(Ipc_message received_message)
        {

            System.Diagnostics.Trace.WriteLine("ipc_server: disabling autostart", "Agent (info)");
            
            Ipc_message response = new Ipc_message();
            response.Version = 1;
            response.error = false;
            response.Type = Ipc_message_type.response;
            response.Action = Ipc_action.response;

            if(Autostart.disable_auto_start() == true)
            {
                response.Body = "autostart_off";
            }
            else
            {
                response.error = true;
                response.Body = "error";
            }
            return (response);
        }


        private static Ipc_message message_handler_get_version(Ipc_message received_message)
        {
            Ipc_message response = new Ipc_message()
            {
                Version = 1,
                error = false,
                Type = Ipc_message_type.response,
                Action = Ipc_action.response,
            };
            var scarecrow_version = Scarecrow_agent.SCARECROW_VERSION;
            response.Body = scarecrow_version;
            return (response);
        }
        
    }

}
