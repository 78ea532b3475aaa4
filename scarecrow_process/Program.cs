// Idle stand-in process: it does nothing but stay alive under the name that the agent gives its copy
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
