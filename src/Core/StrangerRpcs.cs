/*
 * Keeps the mod's catalogue of remote calls that another player's computer can send. Guarded lists
 * each call that has a guard, with the argument types to send it, the answer call the host writes
 * back, and the refusal that answer carries. NotGuarded maps every call that is let in, keyed as
 * component and name joined by a dot, to the reason it is let in. Knows checks both lists, so a
 * call found in neither can be caught. StrangerVerdict reads each row's Answer, Refusal, Keys and
 * Pre to decide how that row's run turned out.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>The mod's remote calls from another computer, and what happens when the host's own says yes.</summary>
    public static class StrangerRpcs
    {
        /// <summary>
        /// The refusal that most Guarded rows share. Rows with a refusal of their own spell it out
        /// inline. StrangerVerdict.IsRefusal compares an answer with these by exact string
        /// equality, so the side that sends a refusal must use exactly this string.
        /// </summary>
        private const string NotYours = "$vc_not_your_colony";
        /// <summary>The answerer talks back to whoever it answers: the colony only on its own computer, anyone at all at their own.</summary>
        private const string Answer = "an answer to the asker's computer: it only shows a message there";
        /// <summary>The reports that only the world's host makes.</summary>
        private const string FromHost = "from the world's host only (LeftBehindWatch.FromHost)";
        /// <summary>The mod's own words between computers: checked by id or state only, never by who sends them.</summary>
        private const string Open = "open (18 Nov): the mod's own word between computers, checked by id or state only, not by who sends it";

        /// <summary>
        /// Builds one catalogue row, so each table entry fits on one line. The two trailing options
        /// default to no keys and no prior check, so only the rows that need them name keys or pre.
        /// A row with an empty answer and an empty refusal, like the alarm and the tower orders, is
        /// judged only by whether its comma-separated keys moved. A row with pre set whose answer
        /// never comes back is counted as not reached rather than not refused.
        /// </summary>
        private static StrangerRpc R(string component, string name, string args, string answer, string refusal,
            string keys = "", bool pre = false)
        {
            // Args lists the argument types in send order, separated by commas, for example
            // "string,int,bool" for vc_SetKeepEntry, and is empty for calls that take none.
            // Component and Name together form the pair that Knows looks up.
            return new StrangerRpc { Component = component, Name = name, Args = args,
                Answer = answer, Refusal = refusal, Keys = keys, Pre = pre };
        }

        /// <summary>Has the guard, or the note that says why it has not.</summary>
        public static bool Knows(string component, string name)
        {
            // Guarded is searched by exact component and name, so a name listed under another
            // component does not count. NotGuarded is searched by the two joined with a dot, the
            // form its keys are written in, for example "Citizen.vc_HelpUp". Both matches are
            // case-sensitive. A call in neither list returns false, which singles out a remote
            // call that has neither a guard nor a stated reason.
            return Guarded.Any(r => r.Component == component && r.Name == name) || NotGuarded.ContainsKey(component + "." + name);
        }

        /// <summary>Every remote call with a guard, what to send it and the refusal the host writes back.</summary>
        public static readonly IReadOnlyList<StrangerRpc> Guarded = new List<StrangerRpc>
        {
            // The yard's own.
            R("TownHallModule", "vc_RaiseHall", "int", "vc_RaiseHallResult", "$vc_hall_raise_not_yours"),
            R("TownHallModule", "vc_Alarm", "bool,Vector3", "", "",
                keys: "vc_alarm_until,vc_alarm_at", pre: false),
            R("TownHallModule", "vc_BringBack", "string", "vc_BringBackResult", NotYours),
            R("TownHallModule", "vc_SendAway", "string", "vc_BringBackResult", NotYours),
            R("TownHallModule", "vc_RaiseAll", "bool", "vc_RaiseAllResult", "$vc_raiseall_not_yours"),
            R("TownHallModule", "vc_CreativeHall", "int,int", "vc_RaiseHallResult", "$vc_creative_refused"),

            // The building.
            R("ConstructionModule", "vc_OrderCreate", "", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_CampStart", "", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_OrderUpgrade", "int", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_OrderUpgradeNow", "", "vc_ConstructionMessage", NotYours),
            R("ConstructionModule", "vc_OrderCancelUpgrade", "", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_OrderTakeDown", "", "vc_ConstructionMessage", NotYours),
            R("ConstructionModule", "vc_OrderCancelTakeDown", "", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_OrderFirst", "", "vc_ConstructionMessage", NotYours),
            R("ConstructionModule", "vc_OrderNotFirst", "", "vc_ConstructionMessage", NotYours),
            R("ConstructionModule", "vc_OrderPause", "bool", "vc_ConstructionMessage", NotYours),
            R("ConstructionModule", "vc_OrderLeaveAsIs", "", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_Creative", "int", "vc_ConstructionMessage", NotYours, pre: true),
            R("ConstructionModule", "vc_OrderRaise", "int", "vc_ConstructionMessage", NotYours, pre: true),

            // The workforce and the hall's standing rules.
            R("WorkerModule", "vc_Hire", "", "vc_Message", NotYours),
            R("WorkerModule", "vc_Fire", "", "vc_Message", NotYours),
            R("WorkerModule", "vc_SetAutoHire", "bool", "vc_Message", NotYours),
            R("WorkerModule", "vc_SetTicked", "string,bool", "vc_Message", NotYours, pre: true),
            R("WorkerModule", "vc_SetFell", "string,bool", "vc_Message", NotYours, pre: true),
            R("WorkerModule", "vc_SetPickTicked", "string,bool", "vc_Message", NotYours, pre: true),
            R("WorkerModule", "vc_SetGrowTicked", "string,bool", "vc_Message", NotYours, pre: true),
            R("WorkerModule", "vc_SetWoodLimit", "int", "vc_Message", NotYours),
            R("WorkerModule", "vc_SetAreasOnly", "bool", "vc_Message", NotYours),
            R("FieldsModule", "vc_SetFieldsAuto", "bool", "vc_Message", NotYours),

            // The store-room.
            R("StockModule", "vc_SetKeep", "string", "vc_StockMessage", NotYours),
            R("StockModule", "vc_SetTakeRest", "bool", "vc_StockMessage", NotYours),
            R("StockModule", "vc_SetKeepEntry", "string,int,bool", "vc_StockMessage", NotYours),
            R("StockModule", "vc_StepKeep", "string,bool,bool", "vc_StockMessage", NotYours),

            // The kitchen's standing rules.
            R("MeadHallModule", "vc_KitchenSet", "string,int", "vc_KitchenMessage", NotYours),
            R("MeadHallModule", "vc_KitchenFeast", "string", "vc_KitchenMessage", NotYours),

            // The towers.
            R("WatchtowerModule", "vc_SetGuardRole", "int", "", "", keys: "vc_guard_role", pre: false),
            R("WatchtowerModule", "vc_SetGuardOrders", "int", "", "", keys: "vc_guard_orders", pre: false),
            R("WatchtowerModule", "vc_SetGuardPost", "Vector3", "", "", keys: "vc_guard_post", pre: false),
            R("WatchtowerModule", "vc_ClearGuardPost", "", "", "", keys: "vc_guard_post", pre: false),

            // The hand of one settler.
            R("Citizen", "vc_Recall", "", "vc_RecallResult", NotYours),
            R("Citizen", "vc_RecallToHut", "", "vc_RecallResult", NotYours, pre: true),

            // Areas.
            R("AreaPost", "vc_AreaGive", "string", "vc_AreaMessage", "$vc_area_refused_stranger", pre: true),
            R("AreaPost", "vc_AreaKeep", "bool", "vc_AreaMessage", "$vc_area_refused_stranger", pre: true),
            R("AreaPost", "vc_AreaPair", "string", "vc_AreaMessage", "$vc_area_refused_stranger", pre: true),

            // The outposts.
            R("GuardPost", "vc_PostNext", "", "vc_PostMessage", NotYours),
            R("GuardPost", "vc_PostUnlink2", "string", "vc_PostMessage", NotYours),

            // The fields.
            R("FieldMarker", "vc_FieldSetCrop", "string", "vc_FieldMessage", NotYours),
            R("FieldMarker", "vc_FieldSetSize", "int", "vc_FieldMessage", NotYours),
            R("FieldMarker", "vc_FieldAssign", "string", "vc_FieldMessage", NotYours),
        };

        /// <summary>Every remote call that is let in, and the reason it is.</summary>
        public static readonly IReadOnlyDictionary<string, string> NotGuarded = new Dictionary<string, string>
        {
            {"Citizen.vc_HelpUp", "anyone may help a knocked-out settler up, as the game lets any player help"},

            // A settler's own word to the colony.
            {"Citizen.vc_JoinColony", Open}, {"Citizen.vc_Unemploy", Open}, {"Citizen.vc_Employ", Open},
            {"Citizen.vc_Home", Open}, {"Citizen.vc_SettlerSlew", Open},
            {"Citizen.vc_Leave", FromHost}, {"Citizen.vc_LeftBehind", FromHost},
            {"Citizen.vc_RecallResult", Answer},

            // The building and its pieces.
            {"ConstructionModule.vc_ConstructionMessage", Answer}, {"ConstructionModule.vc_HouseBroken", Open},
            {"ConstructionModule.vc_HousePutBack", "checked otherwise: MayReportHouseBack (a manager, or the builder's own computer)"},
            {"ConstructionModule.vc_HousePutBackClaim", "checked otherwise: MayReportHouseBack (a manager, or the builder's own computer)"},
            {"ConstructionModule.vc_HouseRescan", Open}, {"ConstructionModule.vc_OrderBlocked", Open},
            {"ConstructionModule.vc_OrderClaim", Open}, {"ConstructionModule.vc_OrderMarkBuilt", Open},
            {"ConstructionModule.vc_OrderNeeds", Open}, {"ConstructionModule.vc_OrderPiece", Open},
            {"ConstructionModule.vc_OrderPieceRemoved", Open}, {"ConstructionModule.vc_OrderPutBack", Open},
            {"ConstructionModule.vc_OrderRelease", Open}, {"ConstructionModule.vc_OrderState", Open},
            {"ConstructionModule.vc_OrderTaken", Open}, {"ConstructionModule.vc_PrepareNow", Open},
            {"ConstructionModule.vc_RaiseAllOrder", "checked otherwise: only from the computer that runs the camp"},
            {"ConstructionModule.vc_RaiseDone", Open},

            // The messages and the store-run.
            {"CourierDispatch.vc_CourierAsk", Open}, {"CourierDispatch.vc_CourierDone", Open},
            {"FieldMarker.vc_FieldMessage", Answer}, {"GuardPost.vc_PostMessage", Answer},
            {"MeadHallModule.vc_KitchenMessage", Answer}, {"MeadHallModule.vc_KitchenServed", Open},
            {"MeadHallModule.vc_KitchenServing", Open},
            {"MeadHallModule.vc_KitchenFeastLaid", "checked otherwise: MayClearFeast (a manager, or the cook's own computer)"},
            {"StockModule.vc_StockMessage", Answer}, {"StorageModule.vc_HandOver", Open},

            // The yard: a settler's deed, the messages, and the trophy hall's present.
            {"TownHallModule.vc_Deed", Open},
            {"WatchtowerModule.vc_TowerMessage", Answer}, {"WatchtowerModule.vc_TowerMessageWith", Answer},
            {"TownHallModule.vc_HomeWithTrophy", "checked otherwise: the sender's character stands in the colony"},
            {"TownHallModule.vc_Fallen", "checked otherwise: FallenChecks, a death the game knows of"},
            {"WorkerModule.vc_Message", Answer},
            {"WorkerModule.vc_AreaAdd", Open}, {"WorkerModule.vc_AreaRemove", Open},
            {"TownHallModule.vc_Saga", Open}, {"TownHallModule.vc_VictoryHeard", Open},
            {"TownHallModule.vc_Coming", FromHost}, {"TownHallModule.vc_SentAway", FromHost},
            {"TownHallModule.vc_RaiseHallResult", Answer}, {"TownHallModule.vc_RaiseAllResult", Answer},
            {"TownHallModule.vc_BringBackResult", Answer},
            {"AreaPost.vc_AreaMessage", Answer},
            // The areas' handshake.
            {"AreaPost.vc_AreaBecomeFirst", Open},
            {"AreaPost.vc_AreaPartnerGone", Open}, {"AreaPost.vc_AreaTurnedBack", Open},
        };
    }
}
