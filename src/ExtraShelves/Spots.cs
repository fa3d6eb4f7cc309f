// Where each kind of custom shelf or board goes.
//
// A spot finds the game's own spot inside a room (or the object it hangs
// off), everything near it, and says where what you build should stand —
// either straight from the game's placeholder, or from the game's own
// furniture with an offset and an angle.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // A kind of spot: which room, and what's there to anchor from.
    internal static class Spots
    {
        // The game's rooms, as the game names them.
        private const string Corner      = "Module - Shop - N - Corner Stands (Clone)";
        private const string Middle      = "Module - Shop - N - Middle Stands (Clone)";
        private const string DeadEnd     = "Module - Shop - N - Dead End (Clone)";
        private const string CornerExtract = "Module - Shop - N - Corner Extract (Clone)";
        private const string CenterExtract = "Module - Shop - N - Center Extract (Clone)";
        private const string Attic       = "Module - Shop - DE - Attic above diner (Clone)";
        private const string CarService  = "Module - Shop - DE - Car Service (Clone)";
        private const string Diner       = "Module - Shop - DE - Diner (Clone)";
        /// <summary>
        /// Also looked up across the whole scene by centerextract-upgrades, so this name must match
        /// the loaded bunker room exactly.
        /// </summary>
        private const string Bunker      = "Module - Shop - DE - Bunker (Clone)";

        // An array with more entries added at its end.
        private static string[] With(string[] a, params string[] more)
        {
            // This builds a new array and leaves a as it is, so the shared CounterProps keeps its
            // 18 names while middle-fridge gets 18 + 4 = 22.
            string[] r = new string[a.Length + more.Length];
            a.CopyTo(r, 0);
            more.CopyTo(r, a.Length);
            return r;
        }

        // Whether a piece stands and is on, in a room.
        private static bool Active(Transform room, string path)
        {
            // Find takes a slash-separated path below the room. activeInHierarchy is false if the
            // piece or any parent above it is off, so a wall that is turned off counts as absent.
            Transform t = room.Find(path);
            return t != null && t.gameObject.activeInHierarchy;
        }

        // Whether the game's upgrade stand already stands where it is moved
        // to, so there's no room for a new stand to take its place.
        private static bool UpgradeStandMoved(Transform room)
        {
            Transform t = room.Find("ITEM STANDS/Upgrade Stand");
            // This compares in the stand's parent's space, with a 0.01 tolerance.
            // centerextract-upgrades moves the stand exactly there, so once that spot has run,
            // neither it nor centerextract-corner fits that room any more. UpgradeStandSpot is
            // declared after All, but it is read only when this runs, after the type has been set
            // up.
            return t != null && Vector3.Distance(t.localPosition, UpgradeStandSpot) < 0.01f;
        }

        // A child with that name, standing where that spot is.
        private static Transform ChildNear(Transform parent, string name, Vector3 local, float within)
        {
            // This looks only at direct children and compares local positions; the first match
            // wins. The position picks one copy where a name repeats, and the result is null when
            // nothing is near enough.
            foreach (Transform t in parent)
                if (t.name == name && Vector3.Distance(t.localPosition, local) < within) return t;
            return null;
        }

        // How far apart two places are, ignoring how high up they are.
        private static float Flat(Vector3 a, Vector3 b)
        {
            // Height is left out so item volumes at different heights over one shelf still count
            // as near it.
            float x = a.x - b.x, z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        // Turns one game child off, if it's there.
        private static void Hide(Transform t)
        {
            if (t != null) t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shared by corner-fridge, and by middle-fridge, which extends it through With.
        /// </summary>
        private static readonly string[] CounterProps = {
            "Shop prop fridge", "Paper3", "Broken Pile 2", "Shop Magazine Holder",
            "Museum café bottle 2", "Museum café bottle 5", "Museum café bottle 5 (1)", "Museum café bottle 6",
            "Shop Owner", "Shop Radio", "Candy Shelf", "Candy Shelf 2", "Shop prop tissues",
            "Shop prop coffee machine", "Shop prop cashiers shelf", "Shop Chair", "Trashcan Trash", "Trashcan Trash (1)"
        };

        /// <summary>
        /// Shared by the cashier spots of both extract rooms.
        /// </summary>
        private static readonly string[] CashierProps = {
            "Shop prop cashiers shelf (1)", "Shop cash register (2)", "Shop chair (1)", "Shop owner (1)",
            "Shop Magazine Holder - Empty (2)", "Cashiers desk (1)"
        };

        /// <summary>
        /// Ids must stay unique, because ById returns only the first match.
        /// </summary>
        internal static readonly List<Spot> All = new List<Spot>
        {
            new Spot {
                Id = "corner-fridge", Room = Corner, Parent = "WALLS/RIGHT/Not Connected",
                Anchor = "Shop prop fridge",
                // Just beside the fridge, so the shelf never reaches into it.
                Offset = new Vector3(-1.0964f, 0f, 1.9264f),
                Clear = CounterProps
            },
            new Spot {
                Id = "middle-fridge", Room = Middle, Parent = "WALLS/RIGHT/Not Connected",
                Anchor = "Shop prop fridge",
                // Just beside the fridge, so the shelf never reaches into it.
                Offset = new Vector3(-1.0964f, 0f, 1.9264f),
                Clear = With(CounterProps, "Shop prop slush", "Shop prop ketchup", "Shop prop mustard", "Shop prop hotdog machine")
            },
            new Spot {
                Id = "attic-freezers", Room = Attic,
                // The second freezer if it's on, else the first one.
                FindAnchor = (room, parent) => {
                    // activeSelf checks only the freezer's own flag, not its parents'. If neither
                    // freezer is found, the anchor is null.
                    Transform t = parent.Find("Shop Ice Cream Freezer (1)");
                    return t != null && t.gameObject.activeSelf ? t : parent.Find("Shop Ice Cream Freezer");
                },
                Offset = new Vector3(-0.2f, 0f, -1.2f), Turn = new Vector3(0f, 180f, 0f),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "Shop Ice Cream Freezer", "Shop Ice Cream Freezer (1)" }
            },
            new Spot {
                Id = "deadend-shelf", Room = DeadEnd, Parent = "PROPS/ITEM STANDS",
                Anchor = "valuable shelf",
                // Just beside the game's own shelf.
                Offset = new Vector3(-1.4745f, 0f, -0.6385f),
                OffsetFromParent = false, TurnFromParent = false,
                Placeholder = Spot.Keep.HideNothing
            },
            new Spot {
                Id = "cornerextract-cashier", Room = CornerExtract, Parent = "WALLS/LEFT/Not Connected",
                Anchor = "Shop prop cashiers shelf (1)",
                // Just beside the game's cashiers' desk, so the shelf never
                // reaches into it.
                Offset = new Vector3(-1.3f, 0f, -0.4f), Turn = new Vector3(0f, 180f, 0f),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = CashierProps
            },
            new Spot {
                Id = "middle-magazines-top", Room = Middle, Parent = "WALLS/TOP/Not Connected",
                Anchor = "Shop Magazine Stand (1)",
                // Behind the game's magazine stand, which it replaces.
                Offset = new Vector3(-3.5511f, 0f, -1.0483f), Turn = new Vector3(0f, 270f, 0f),
                Clear = new[] { "Shop Magazine Stand (1)" }
            },
            new Spot {
                Id = "middle-magazines-right", Room = Middle, Parent = "WALLS/RIGHT/Not Connected",
                Anchor = "Shop Magazine Stand (1)",
                // Right where the same stand stands, against this wall instead.
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "Shop Magazine Stand (1)" }
            },
            new Spot {
                Id = "centerextract-cashier", Room = CenterExtract, Parent = "WALLS/LEFT/Not Connected",
                Anchor = "Shop prop cashiers shelf (1)",
                // Just beside the game's cashiers' desk, so the shelf never
                // reaches into it.
                Offset = new Vector3(-1.3f, 0f, -0.4f),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = CashierProps
            },
            new Spot {
                Id = "corner-freezer-candy", Room = Corner, Parent = "WALLS/BOT/Not Connected",
                Anchor = "Shop Ice Cream Freezer",
                // Just beside the freezer, standing the way it's pushed.
                Offset = new Vector3(0f, 0f, -1f), Turn = new Vector3(0f, 90f, 0f),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "Shop Ice Cream Freezer", "Candy Shelf 2", "Trashcan Trash" }
            },
            new Spot {
                Id = "middle-candy-camera", Room = Middle, Parent = "PROPS",
                // Only where the game built the cube's wall at all.
                Fits = room => Active(room, "WALLS/LEFT/Not Connected"),
                // On the candy shelf: its own base, the way it's pushed, so it
                // fits the wall.
                FindAnchor = (room, parent) => ChildNear(parent, "Candy Shelf", new Vector3(-6.954f, 0f, -4.356f), 0.1f),
                Offset = new Vector3(-6.854f, 0f, -2.456f), Turn = new Vector3(0f, 180f, 0f),
                TurnFromParent = false,
                // Against the camera the game mounts for this room.
                After = (room, parent, anchor, shelf) => {
                    // This uses world positions with a reach of 5 from the anchor, so every cctv
                    // child of parent that close is turned off, not just the first.
                    foreach (Transform c in parent)
                        if (c.name == "cctv" && Vector3.Distance(anchor.position, c.position) < 5f)
                            c.gameObject.SetActive(false);
                    // And the bin beside the game's own candy end is taken away.
                    Hide(ChildNear(parent, "Trashcan Trash", new Vector3(-7.02f, 1.059f, -4.91f), 0.1f));
                }
            },
            new Spot {
                Id = "corner-lamp", Room = Corner, Parent = "WALLS/TOP/Not Connected",
                // The valuable shelf's own lamp is the anchor
                FindAnchor = (room, parent) => room.Find("LIGHTS/shop prop lamp2"),
                // Only where the game ships a valuable shelf against this wall
                Fits = room => {
                    // Only a valuable shelf at this local spot, within 0.1, makes the spot fit. A
                    // valuable shelf anywhere else in the room doesn't count.
                    Transform t = room.Find("ITEM STANDS/valuable shelf");
                    return t != null && Vector3.Distance(t.localPosition, new Vector3(-4.453f, 0f, 7.317f)) < 0.1f;
                },
                Offset = new Vector3(0.906f, 0f, -1.166f), Turn = new Vector3(0f, 270f, 0f),
            After = (room, parent, anchor, shelf) => {
                // The testing button the game ships on this wall is kept out
                // of the way
                Transform t = room.Find("Shop Shopkeeper WIP/buttontest");
                // The button is moved before PROPS is looked for, so it moves even in a room
                // without PROPS.
                if (t != null) t.localPosition = new Vector3(2.6378f, -4.759f, -1.2556f);
                Transform props = room.Find("PROPS");
                // Without PROPS, none of the hiding or moving below happens.
                if (props == null) return;
                // The boxes, the magazine and the signs here are hidden; the
                // cash register and the cashiers desk are moved over instead
                Hide(ChildNear(props, "Cardboard box (1)", new Vector3(4.398f, 0.736f, 6.909f), 0.1f));
                Hide(ChildNear(props, "Magazine Single", new Vector3(3.9729f, 1.466f, 2.3937f), 0.1f));
                Hide(ChildNear(props, "shop sign megaball", new Vector3(4.294f, 0.862f, 2.186f), 0.1f));
                Hide(ChildNear(props, "Cardboard box", new Vector3(4.398f, 0.274f, 6.909f), 0.1f));
                Hide(ChildNear(props, "shop sign app", new Vector3(3.938f, 0.864f, 5.259f), 0.1f));
                // Every child with these names is moved, however many there are and wherever they
                // stood.
                foreach (Transform p in props)
                {
                    if (p.name == "Shop Cash register")
                        p.localPosition = new Vector3(4.697f, 1.465f, 5.174f); // off the till
                    else if (p.name == "cashiers desk")
                        p.localPosition = new Vector3(5.0666f, 0f, 4.79f); // off the till
                }
            }
            },
            new Spot {
                Id = "centerextract-soda", Room = CenterExtract, Parent = "WALLS/BOT/Not Connected",
                Anchor = "Soda Shelf",
                // In the empty spot beside the game's soda shelf
                Offset = new Vector3(-3.882f, 0.045f, -6.7374f), TurnFromParent = false,
                Clear = new[] { "Soda Shelf" },
                After = (room, parent, anchor, shelf) => {
                    // This is looked up straight below the room, not under parent. Hide does
                    // nothing if the stand is missing.
                    Hide(room.Find("Shop Magazine Stand"));
                }
            },
            new Spot {
                Id = "centerextract-upgrades", Room = CenterExtract, Parent = "ITEM STANDS", Anchor = "valuable shelf",
                // Not while the bunker is loaded, only where the top wall and
                // its window stand, and only if the stand wasn't moved already
                Fits = room => GameObject.Find(Bunker) == null && Active(room, "WALLS/TOP/Not Connected") && room.Find("WALLS/TOP/Not Connected/Window Shop (1)") != null && !UpgradeStandMoved(room),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "valuable shelf" },
                After = (room, parent, anchor, shelf) => {
                    // The till, where it's in the way
                    Hide(room.Find("PROPS/cashiers desk"));
                    // The game's upgrade stand goes to its new spot, turned.
                    Transform stand = parent.Find("Upgrade Stand");
                    // Putting the stand at UpgradeStandSpot is exactly what UpgradeStandMoved
                    // later checks for.
                    if (stand != null)
                    {
                        stand.localPosition = UpgradeStandSpot;
                        stand.localRotation = Quaternion.Euler(0f, 135f, 0f);
                    }
                }
            },
            new Spot {
                Id = "centerextract-corner", Room = CenterExtract, Parent = "ITEM STANDS", Anchor = "valuable shelf (1)",
                // Only where the game's row is against this wall, and the
                // spot's free: otherwise they'd stand into the row
                Fits = room => Active(room, "WALLS/LEFT/Not Connected") && room.Find("WALLS/LEFT/Not Connected/Window Shop (2)") != null && !UpgradeStandMoved(room),
                Offset = new Vector3(-4.677f, 0f, -4.766f), Turn = new Vector3(0f, 135f, 0f),
                Clear = new[] { "valuable shelf (1)", "valuable shelf short (1)" },
                After = (room, parent, anchor, shelf) => {
                    // The short shelf may be missing; in that case only the spot around the anchor
                    // is checked.
                    Transform wedge = parent.Find("valuable shelf short (1)");
                    // Passing true includes inactive children, so volumes that are already off are
                    // visited as well.
                    foreach (ItemVolume v in parent.GetComponentsInChildren<ItemVolume>(true))
                    {
                        Transform vt = v.transform;
                        // Volumes under the new shelf are kept, and so is any volume lower than
                        // the parent itself.
                        if (vt.IsChildOf(shelf) || vt.position.y < parent.position.y) continue;
                        // Item volumes left where the cleared shelves stood
                        // are turned off
                        if (Flat(vt.position, anchor.position) < 0.5f
                            || (wedge != null && Flat(vt.position, wedge.position) < 0.5f)) vt.gameObject.SetActive(false);
                    }
                }
            },
            new Spot {
                Id = "carservice-fuel", Room = CarService,
                FindAnchor = (room, parent) => {
                    // This searches the whole room, inactive pieces included, in hierarchy order.
                    // Contains also matches names with more text around this one, and the first
                    // match wins.
                    foreach (Transform t in room.GetComponentsInChildren<Transform>(true))
                        if (t.name.Contains("shop product fuel can (1)")) return t;
                    return null;
                },
                Position = (parent, anchor) => parent.TransformPoint(new Vector3(anchor.localPosition.x, 0f, anchor.localPosition.z)),
                Turn = new Vector3(0f, 270f, 0f),
                // Every shelf, barrel and fuel or oil product is out of the
                // way in one go
                ClearLike = new[] { "Museum Storage Shelf", "Museum Storage Wall Machine", "Barrel (", "Gas Container", "shop product C red", "shop product car fluid", "shop product fuel can", "shop product wiper fluid" }
            },
            new Spot {
                Id = "corner-freezer", Room = Corner, Parent = "WALLS/LEFT/Not Connected",
                Anchor = "Shop Ice Cream Freezer (1)",
                Offset = new Vector3(-0.3f, 0f, 0.1f), Turn = new Vector3(0f, 180f, 0f),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "Shop Ice Cream Freezer (1)" },
                // The lamp above this wall is hidden
                After = (room, parent, anchor, shelf) => {
                    // LIGHTS and PROPS are each optional; if one is missing, only its own hide is
                    // skipped.
                    Transform lights = room.Find("LIGHTS");
                    if (lights != null) Hide(ChildNear(lights, "shop prop lamp2 (1)", new Vector3(-5.111f, 4f, 1.475f), 0.1f));
                    // And so is the thin cable against this wall
                    Transform props = room.Find("PROPS");
                    if (props != null) Hide(ChildNear(props, "shop prop cable thin", new Vector3(-5.318f, 3.99f, -0.044f), 0.1f));
                }
            },
            new Spot {
                Id = "diner-counter", Room = Diner,
                Placeholder = Spot.Keep.HideNamed, PlaceholderName = "Diner Counter Shelf",
                Offset = new Vector3(-1.86f, 0f, 2.435f), Turn = new Vector3(0f, 180f, 0f),
                // The game's own stools and till are moved out of the way
                Shift = new Dictionary<string, Vector3> {
                    { "cashiers desk (2)", new Vector3(-0.82f, 0f, -3.764f) },
                    { "Shop Chair (3)", new Vector3(0.537f, 0f, -5.176f) },
                    { "Shop Chair (2)", new Vector3(0.546f, 0f, -3.802f) },
                    { "Shop Chair (1)", new Vector3(0.623f, 0f, -2.446f) }
                },
                // Food and drinks and the other diner props on or under the
                // counter, all in one go by what they start with
                ClearLike = new[] { "Plate", "Ceramic Cup", "Cardboard box", "Shop prop hotdog machine", "Coffee Maker", "Shop prop coffee machine", "Beer Bottle", "Short Metal Cup", "Tall Metal Cup", "cashiers desk (1)" }
            },
            new Spot {
                Id = "bunker-soda", Room = Bunker,
                Anchor = "Soda Shelf",
                Offset = new Vector3(0.11f, 0f, 1.421f),
                // Instead of the game's soda shelf
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "Soda Shelf" }
            },
            new Spot {
                Id = "cornerextract-fridge", Room = CornerExtract, Parent = "WALLS/BOT/Not Connected",
                Anchor = "Shop prop fridge",
                // Where the game's fridge stands, turned round
                Turn = new Vector3(0f, 180f, 0f),
                OffsetFromParent = false, TurnFromParent = false,
                Clear = new[] { "Shop prop fridge" }
            },
            new Spot {
                Id = "middle-soda", Room = Middle, Parent = "WALLS/BOT/Not Connected",
                Placeholder = Spot.Keep.HideNothing,
                // In the empty spot beside the game's soda shelf
                Offset = new Vector3(-3.882f, 0.045f, -6.7374f), Turn = new Vector3(0f, 90f, 0f),
                TurnFromParent = false,
                Clear = new[] { "Soda Shelf" },
                // The candy shelf and the bin beside it are taken away.
                After = (room, parent, anchor, shelf) => {
                    // This is the same candy shelf and bin that middle-candy-camera finds at the
                    // same positions, but with a tighter 0.05 tolerance.
                    Transform props = room.Find("PROPS");
                    if (props == null) return;
                    Hide(ChildNear(props, "Candy Shelf", new Vector3(-6.954f, 0f, -4.356f), 0.05f));
                    Hide(ChildNear(props, "Trashcan Trash", new Vector3(-7.02f, 1.059f, -4.91f), 0.05f));
                }
            },
            new Spot {
                Id = "centerextract-plant", Room = CenterExtract, Parent = "WALLS/RIGHT/Not Connected",
                // The game's own plant in the bottom wall
                FindAnchor = (room, parent) => room.Find("WALLS/BOT/Connected/Plant 01"),
                Offset = new Vector3(-1.0064f, 0f, -0.66f),
                Clear = new[] { "Shop prop mustard", "Shop prop ketchup", "Shop prop slush", "Shop prop tissues", "Paper3", "Broken Pile 2", "Shop prop hotdog machine", "Museum café bottle 2" },
                // The cashiers' shelf and desk and the magazine holder on this
                // wall go too
                After = (room, parent, anchor, shelf) => {
                    // These are looked up under parent, the right wall, not under the room.
                    Hide(parent.Find("Shop prop cashiers shelf (1)"));
                    Hide(parent.Find("cashiers desk (1)"));
                    Hide(parent.Find("Shop Magazine Holder"));
                }
            },
        };

        // The spot with that id, or none.
        internal static Spot ById(string id)
        {
            // A linear search in list order, returning null when no spot has that id.
            foreach (Spot s in All) if (s.Id == id) return s;
            return null;
        }

        // Where the game's upgrade stand is moved to in the center extract
        // room.
        private static readonly Vector3 UpgradeStandSpot = new Vector3(-3.386f, 0.026f, 6.199f);
    }
}
