// Everest's part, and no more: creates the module and loads it, makes a player, calls the
// player's method for each typed "die", "climb" or "dash", and unloads the module on "quit" or
// the end of input.
using Celeste;
using Microsoft.Xna.Framework;
using TorvozoBridgeCeleste;

var module = new TorvozoBridgeCelesteModule();
module.Load();
var player = new Player();

Console.WriteLine("Type: die | climb | dash | quit");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    switch (line.Trim())
    {
        case "die": Console.WriteLine(player.Die(new Vector2(0, -1)) is null ? "Already dead." : "Died."); break;
        case "climb": player.ClimbBegin(); break;
        case "dash": player.DashBegin(); break;
        default: Console.WriteLine("Unknown line: " + line); break;
    }
}

module.Unload();
