using System;

// The host's part: builds the scene, starts a host game, then runs one typed input line a step and
// answers each with a status line.
var scene = new GameScene();
scene.Host();
Console.WriteLine(GameScene.Format);
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine(scene.Step(line) ? scene.Status() : "? " + GameScene.Format);
}
