// The start: the host's part and no more. BepInEx's config folder is pointed at a folder of this
// program's own, the stand-in loader adds the plug-in to its GameObject as the real loader does,
// and the stand-in frame loop runs for the seconds given (5 by default).
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

var seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 5f;
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
// The game's own assembly is loaded before the loader starts, as in the game.
_ = typeof(SemiFunc).Assembly;
Chainloader.LoadPlugins(typeof(CartWorkshop.Plugin).Assembly);
EngineLoop.Run(seconds);
