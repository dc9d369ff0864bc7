// Stands in for the CAD program: `Rhino [model]` reads commands from standard input.
Rhino.Host.Run(Console.In, Console.Out, args.FirstOrDefault());
