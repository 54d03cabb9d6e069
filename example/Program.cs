// The start: a server world with a boar, ValBall and then the plugin loaded through the stand-in chainloader,
// and one empty ball thrown at the boar. The stand-in ValBall is not the reviewed binary, so the plugin refuses
// to start its capture helper and refunds the throw.
using System;
using UnityEngine;
using ValBall;

var world = new World();
world.Load(typeof(ValBallPlugin).Assembly);
var boar = world.Spawn<Character>("Boar", new Vector3(0, 0, 5));
world.Throw(ValBallPlugin.NewItem("ValBall"), boar.GetComponent<Collider>(), boar.transform.position);

Console.WriteLine("--- plugin log ---");
Console.Write(world.Log);
Console.WriteLine("--- player messages ---");
world.Player.m_messages.ForEach(Console.WriteLine);
Console.WriteLine("--- player inventory ---");
world.Player.GetInventory().GetAllItems().ForEach(item => Console.WriteLine(item.m_dropPrefab.name + " x" + item.m_stack));
