Stand-in for InkRogue.pck, the game data that Godot exports beside InkRogue.exe.
