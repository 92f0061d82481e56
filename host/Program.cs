// The start: sets the version, registers the scenes and runs the player from MainMenu. The
// command-line arguments reach the scripts unchanged through Environment.GetCommandLineArgs().
using System;
using UnityEngine;

Application.version = "Beta 1.2";
Scenes.Register();
Player.Run("MainMenu", Console.In);
