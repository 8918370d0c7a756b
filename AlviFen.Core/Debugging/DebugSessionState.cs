namespace AlviFen.Core.Debugging;public enum DebugSessionState{Draft,Ready,Running,Completed,Failed}
