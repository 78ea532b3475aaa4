/*
 * Client side of a request/reply protocol over the local named pipe "scarecrow_ipc_server". Each
 * public send_ method follows the same path. setup_connection opens a new pipe, or returns null
 * after a 2 s timeout or another error. An Ipc_message with Version 1, Type "request" and a
 * method-specific Action is serialized to one JSON line, flushed and drained. A single JSON line
 * is then read back and deserialized into Ipc_message, and its Body is compared with an expected
 * string, returned as is, or parsed as a JSON string array. Calls share no state: each opens and
 * disposes its own connection and turns failures into false, "unknown" or an empty list instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;

namespace scarecrow_gui {


	public static class Ipc_handler {
		/// <summary>
		/// Opens a fresh client connection for one exchange; "." addresses the local machine.
		/// Returns the connected stream, or null when the server does not accept within 2000 ms or
		/// any other error occurs. Each caller must check for null and owns the returned stream.
		/// </summary>
		public static NamedPipeClientStream setup_connection() {
			// Adds a console listener only if none is registered yet, so repeated calls do not
			// print each trace line twice.
			if (!Trace.Listeners.OfType<ConsoleTraceListener>().Any()) {
				Trace.Listeners.Add(new ConsoleTraceListener());
			}
			
			// PipeOptions.None gives synchronous I/O, so every write, drain and read in the send_
			// methods blocks the calling thread.
			var client_pipe = new NamedPipeClientStream(".", "scarecrow_ipc_server", PipeDirection.InOut, PipeOptions.None);
			try {
				client_pipe.Connect(2000); // Connect with a timeout of 2000 ms
				return client_pipe;
			} catch (TimeoutException ex) {
				// Timeouts and other connection errors get different log messages but both produce
				// null.
				Trace.WriteLine("unable to connect to IPC Server:: " + ex.Message, "GUI (error)");
				return null;
			} catch (Exception ex) {
				Trace.WriteLine("Error connecting to server: " + ex.Message, "GUI (error)");
				return null;
			}
		}

		/// <summary>
		/// Asks the server to exit; true only if the reply Body is exactly "goodbye", compared
		/// case-sensitively.
		/// </summary>
		public static bool send_exit() {
			if (!Trace.Listeners.OfType<ConsoleTraceListener>().Any()) {
				Trace.Listeners.Add(new ConsoleTraceListener());
			}

			// The using declaration disposes the pipe when the method returns on any path; using
			// accepts a null value, which is handled just below.
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return false;
			}


			// Reader and writer wrap the same duplex stream and are not disposed themselves;
			// closing is left to the pipe's using declaration.
			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				// With default JsonSerializer options names stay as declared, so this becomes
				// {"Version":1,"error":false,"Type":"request","Action":"exit","Body":null}.
				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "exit"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				// One message per line: the newline ends the request, and the reply is read back
				// the same way with ReadLine.
				writer.WriteLine(serialized_message);
				// StreamWriter buffers its output; without Flush the request could stay in memory
				// while ReadLine below waits for a reply that never comes.
				writer.Flush();

				// Blocks until the server has read every byte written to the pipe.
				client_pipe.WaitForPipeDrain();

				// Blocks with no timeout until a newline-terminated line arrives. If the server
				// closes the pipe first, ReadLine returns null and Deserialize below throws, which
				// the catch turns into false.
				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				// A reply consisting of the JSON literal null deserializes to null, so the Body
				// access below throws NullReferenceException and also lands in the catch.
				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "goodbye") {
					Trace.WriteLine("server returned goodbye", "GUI (info)");
					return true;
				} else {
					Trace.WriteLine("server DID NOT return goodbye", "GUI (info)");
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

		/// <summary>
		/// Requests "start"; true only for the exact Body "scarecrow started". The method contains
		/// no await, so the whole exchange runs synchronously before the returned task completes.
		/// </summary>
		public static async Task<bool> send_scarecrow_turn_on() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return false;
			}


			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "start"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "scarecrow started") {
					Trace.WriteLine("server returned goodbye", "GUI (info)");
					return true;
				} else {
					Trace.WriteLine("server DID NOT return goodbye", "GUI (info)");
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

		/// <summary>
		/// Requests "stop"; true only for the exact Body "scarecrow stopped", and neither outcome
		/// is traced.
		/// </summary>
		public static async Task<bool> send_scarecrow_turn_off() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return false;
			}


			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "stop"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "scarecrow stopped") {
					return true;
				} else {
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

		/// <summary>
		/// The Body is compared with the string "true", so "True" or "1" yield false. Connection
		/// and parse failures also yield false, so false does not distinguish stopped from
		/// unreachable.
		/// </summary>
		public static async Task<bool> send_scarecrow_is_running() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("GUI is scarecrow running, problem connecting to IPC Server", "GUI (error)");
				return false;
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "is_running"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "true") {

					return true;
				} else {
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}
		/// <summary>
		/// Requests "list_processes" and returns the entries as a list. On connection failure or
		/// any error it returns the empty list created here, never null.
		/// </summary>
		public static async Task<List<String>> send_get_scary_processes() {
			List<String> scary_processes = new List<String>();

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return scary_processes;
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "list_processes"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine(" Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				// The Body is itself a JSON string array inside the outer message, so it is parsed
				// a second time; a Body of ["a","b"] gives a list of 2 entries. A null Body, or a
				// Body of null that makes tmp null and breaks the loop, ends in the catch with the
				// list still empty, because parsing finishes before any Add.
				var tmp = JsonSerializer.Deserialize<String[]>(response_message.Body);

				foreach (string v in tmp) {
					scary_processes.Add(v);
				}

				return scary_processes;


			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return scary_processes;
			}
		}
		/// <summary>
		/// Same exchange as send_get_scary_processes with Action "list_registry", including the
		/// second JSON parse of Body and the empty-list result on any failure.
		/// </summary>
		public static async Task<List<String>> send_get_scary_registry() {
			List<String> scary_registry = new List<String>();

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return scary_registry;
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "list_registry"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine(" Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				var tmp = JsonSerializer.Deserialize<String[]>(response_message.Body);

				foreach (string v in tmp) {
					scary_registry.Add(v);
				}

				return scary_registry;


			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return scary_registry;
			}
		}
		/// <summary>
		/// Returns the reply Body unchanged, or "unknown" when connecting or parsing fails; a reply
		/// without Body returns null rather than "unknown".
		/// </summary>
		public static async Task<string> send_get_scarecrow_version() {

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("problem connecting to IPC Server", "GUI (error)");
				return "unknown";
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "get_version"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				return response_message.Body;


			} catch (Exception ex) {
				// Logs the whole exception including its stack trace, whereas the boolean requests
				// log only Message.
				Trace.WriteLine($"problem parsing IPC server response: {ex}", "GUI (error)");
				return "unknown";
			}
		}
		/// <summary>
		/// Same pattern as send_get_scarecrow_version with Action "get_license_level"; license_page
		/// compares the result with "PRO" and "FREE".
		/// </summary>
		public static async Task<string> send_get_license_level() {

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("problem connecting to IPC Server","GUI (error)");
				return "unknown";
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "get_license_level"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				return response_message.Body;


			} catch (Exception ex) {
				Trace.WriteLine($"problem parsing IPC server response: {ex}", "GUI (error)");
				return "unknown";
			}
		}
		/// <summary>
		/// Action "get_license_type"; license_page shows the returned string as is.
		/// </summary>
		public static async Task<string> send_get_license_type() {

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("problem connecting to IPC Server", "GUI (error)");
				return "unknown";
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "get_license_type"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				return response_message.Body;


			} catch (Exception ex) {
				Trace.WriteLine($"problem parsing IPC server response: {ex}", "GUI (error)");
				return "unknown";
			}
		}
		/// <summary>
		/// Action "get_license_issued_to"; the result, or "unknown" on failure, goes straight into
		/// a text block.
		/// </summary>
		public static async Task<string> send_get_license_issued_to() {

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("problem connecting to IPC Server", "GUI (error)");
				return "unknown";
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "get_license_issued_to"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				return response_message.Body;


			} catch (Exception ex) {
				Trace.WriteLine($"problem parsing IPC server response: {ex}", "GUI (error)");
				return "unknown";
			}
		}
		/// <summary>
		/// Sends Action "get_license_token". Unlike the other getters, the received line is not
		/// written to the trace, and the catch logs only the exception Message.
		/// </summary>
		public static async Task<string> send_get_license_key() {

			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("problem connecting to IPC Server", "GUI (error)");
				return "unknown";
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "get_license_token"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received license token response from the server", "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				return response_message.Body;


			} catch (Exception ex) {
				Trace.WriteLine($"problem parsing IPC server response: {ex.Message}", "GUI (error)");
				return "unknown";
			}
		}
		
		/// <summary>
		/// Liveness check: true only for the Body "pong". Nothing is traced on success, and
		/// license_page uses the result to decide whether to query the license fields.
		/// </summary>
		public static async Task<bool> send_scarecrow_agent_ping() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("send_scarecrow_agent_ping(): problem connecting to IPC Server","GUI (error)");
				return false;
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "ping"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "pong") {
					return true;
				} else {
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

		/// <summary>
		/// A Body of exactly "true" means autostart is enabled; every failure also yields false.
		/// </summary>
		public static async Task<bool> send_scarecrow_is_autostart_enabled() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				Trace.WriteLine("GUI is scarecrow running, problem connecting to IPC Server", "GUI (error)");
				return false;
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "is_autostart_enabled"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "true") {

					return true;
				} else {
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

		/// <summary>
		/// Requests "set_autostart_on"; success is confirmed only by the Body "autostart_on".
		/// </summary>
		public static async Task<bool> send_scarecrow_autostart_turn_on() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return false;
			}


			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "set_autostart_on"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "autostart_on") {
					return true;
				} else {
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

		/// <summary>
		/// Mirror of the previous method: Action "set_autostart_off", expected Body
		/// "autostart_off".
		/// </summary>
		public static async Task<bool> send_scarecrow_autostart_turn_off() {
			using var client_pipe = setup_connection();

			if (client_pipe == null) {
				return false;
			}

			var reader = new StreamReader(client_pipe);
			var writer = new StreamWriter(client_pipe);

			try {

				var message = new Ipc_message {
					Version = 1,
					Type = "request",
					Action = "set_autostart_off"
				};
				var serialized_message = JsonSerializer.Serialize(message);

				Trace.WriteLine("Sending request to the server: " + serialized_message, "GUI (info)");
				writer.WriteLine(serialized_message);
				writer.Flush();

				client_pipe.WaitForPipeDrain();

				string response = reader.ReadLine();

				Trace.WriteLine("Received: " + response, "GUI (info)");

				var response_message = JsonSerializer.Deserialize<Ipc_message>(response);

				if (response_message.Body == "autostart_off") {
					return true;
				} else {
					return false;
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex.Message, "GUI (error)");
				return false;
			}
		}

	}

	/// <summary>
	/// Message shape for both requests and replies. Requests set Version, Type and Action; replies
	/// are read only for Body. Depending on the Action, Body holds a plain string, a "true" flag or
	/// a nested JSON array. Default deserialization matches names case-sensitively, so a reply key
	/// such as "body" leaves Body null.
	/// </summary>
	internal class Ipc_message {
		public int Version { get; set; }

		/// <summary>
		/// Serialized under the lower-case key "error"; a reply must use that exact key to set it.
		/// </summary>
		public Boolean error { get; set; }
		public string Type { get; set; }
		public string Action { get; set; }
		public string Body { get; set; }
	}
}
