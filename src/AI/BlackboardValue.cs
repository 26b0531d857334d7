/*
 * Holds one typed value for an AI blackboard, stamped with the game turn of its last write. Each
 * constructor sets valueType, fills the matching payload field and calls Touch, which reads the
 * current turn from the server universe. Game objects are stored only by ID. The typed getters
 * resolve IDs back through the universe, and ToString does the same. Each getter checks valueType
 * and returns a neutral default on a mismatch, so a caller never sees another type's leftover
 * field. Elapsed and ToString compare the stamp with the universe's current turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;

namespace AI {

    /// <summary>
    /// Represents a single blackboard value with a timestamp.
    /// This will be stored in an abstract dictionary in the BlackboardComponent.
    /// </summary>
    [GameData]
    public class BlackboardValue {
        /// <summary>
        /// valueType decides which payload field is read. Only the field that matches it carries
        /// meaning.
        /// </summary>
        public enum ValueType { Null, Int, Float, String, Object, Bool, ObjectList, StringList }

        public ValueType valueType = ValueType.Null;

        ///<summary> last update, in this game turn </summary>
        public int      turn = 0;

        /// <summary>
        /// i is shared by the Int and Object kinds. For Object it holds an ID, so GetInt still
        /// returns 0 for an Object value because of its type check.
        /// </summary>
        public int      i;
        public string   s;
        public float    f;
        public bool     b;

        public List<int>        objectList;
        public List<string>     stringList;
        
        /// <summary> default constructor for IO </summary>
        public BlackboardValue() {
        }

        public BlackboardValue(int i) {
            valueType = ValueType.Int;
            this.i = i;
            Touch();
        }

        /// <summary>
        /// Only the ID is kept, not the reference. Later reads look the object up again, so a
        /// removed object comes back as null.
        /// </summary>
        public BlackboardValue(ObjectBase ob) {
            valueType = ValueType.Object;
            i = ob.ID;
            Touch();
        }

        public BlackboardValue(string s) {
            valueType = ValueType.String;
            this.s = s;
            Touch();
        }

        public BlackboardValue(float f) {
            valueType = ValueType.Float;
            this.f = f;
            Touch();
        }

        public BlackboardValue(bool b) {
            valueType = ValueType.Bool;
            this.b = b;
            Touch();
        }

        public BlackboardValue(List<ObjectBase> list) {
            valueType = ValueType.ObjectList;
            // The IDs are copied into a new list, so later changes to the caller's list are not
            // reflected here.
            objectList = new List<int>(list.Select(m=>m.ID));
            Touch();
        }

        public BlackboardValue(List<string> list) {
            valueType = ValueType.StringList;
            // The caller's list itself is stored, not a copy. Changes made through that list, or
            // through the list GetStringList returns, change this value.
            stringList = list;
            Touch();
        }

        /// <summary> updates the turn to now </summary>
        public void Touch() {
            Universe uni = Server.GetUniverse();
            // The default constructor skips this, so an IO-built value keeps turn 0 unless the
            // loaded data sets it.
            turn = uni.turn;
        }

        /// <summary> number of game turns since last update </summary>
        public int Elapsed() {
            Universe uni = Server.GetUniverse();
            // For example, a value touched on turn 12 and read on turn 15 gives 3.
            return uni.turn - turn;
        }

        /// <summary> represents this as a string </summary>
        public string GetString() {
            return (valueType == ValueType.String ? s : null);
        }
        /// <summary> represents this as an int </summary>
        public int GetInt() {
            return (valueType == ValueType.Int ? i : 0);
        }
        /// <summary> represents this as a float </summary>
        public float GetFloat() {
            return (valueType == ValueType.Float ? f : 0.0f);
        }
        /// <summary> represents this as a bool </summary>
        public bool GetBool() {
            return (valueType == ValueType.Bool ? b : false);
        }
        public int GetObjectID() {
            // -1 is the "no object" answer here, unlike GetInt, which answers 0.
            return (valueType == ValueType.Object ? i : -1);
        }
        public object GetObject() {
            return (valueType == ValueType.Object ? Server.GetUniverse().GetObject(i) : null);
        }
        public List<int> GetObjectIDList() {
            // Unlike GetObjectList, a type mismatch yields null here rather than an empty list.
            return (valueType == ValueType.ObjectList ? objectList : null);
        }
        public List<ObjectBase> GetObjectList() {
            // Each call resolves every ID again and builds a new list. An ID that no longer
            // resolves becomes a null entry.
            return valueType == ValueType.ObjectList && objectList != null ? new List<ObjectBase>(objectList.Select(m => Server.GetUniverse().GetObject(m))) : new List<ObjectBase>();
        }
        public List<string> GetStringList() {
            // On a match this returns the stored list itself, not a copy.
            return valueType == ValueType.StringList && stringList != null ? stringList : new List<string>();
        }

        public override string ToString() {
            string outstring = string.Empty;
            switch (valueType) {
                case ValueType.Bool:
                    outstring += b;
                    break;
                case ValueType.Int:
                    outstring += i;
                    break;
                case ValueType.Float:
                    outstring += f;
                    break;
                case ValueType.String:
                    outstring += s;
                    break;
                case ValueType.Object:
                    ObjectBase o = Server.GetUniverse().GetObject(i);
                    if(o != null) {
                        outstring += o.ToString();
                    } else {
                        outstring += "(null)";
                    }
                    break;
                case ValueType.ObjectList:
                    string objects = "{";
                    bool isFirstObject = true;
                    foreach (ObjectBase ob in objectList.Select(m=>Server.GetUniverse().GetObject(m))) {
                        // As in the Object case, an ID that no longer resolves prints as "(null)".
                        objects += (isFirstObject ? string.Empty : " ") + (ob != null ? ob.ToString() : "(null)") + " [" + Elapsed() + "]";
                        isFirstObject = false;
                    }
                    outstring += objects + "}";
                    break;
                case ValueType.StringList:
                    string strings = "{";
                    bool isFirstString = true;
                    foreach (string str in stringList) {
                        strings += (isFirstString ? string.Empty : " ") + str + " [" + Elapsed() + "]";
                        isFirstString = false;
                    }
                    outstring += strings + "}";
                    break;
                case ValueType.Null:
                default:
                    // This assigns rather than appends, so a Null value always starts as "null".
                    outstring = "null";
                    break;
            }
            // The age suffix is appended for every kind. For example, an Int of 7 touched 3 turns
            // ago prints "7 [3]".
            if(Elapsed()>=0) {
                outstring += " [" + Elapsed() + "]";
            }
            return outstring;
        }
    }
}
