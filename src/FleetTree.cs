using Backend;
using Backend.Civilizations;
using Backend.Galaxy;
using GameCore;
using GameCore.Utils;
using UnityEngine;
