// Plays the game's part: Unity would make these calls, one line of input a frame.
using MileTor;
using Newtonsoft.Json;
using System;
using System.IO;

TelmeriaConfig config = JsonConvert.DeserializeObject<TelmeriaConfig>(File.ReadAllText(args[0]));
Telmeria.Initialize(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), config);

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line == "show")
    {
        Telmeria.Show();
    }
    else if (line == "hide")
    {
        Telmeria.Hide();
    }

    Telmeria.Update();
}

Telmeria.CleanUp();
