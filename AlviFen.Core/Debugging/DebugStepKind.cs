namespace AlviFen.Core.Debugging;public enum DebugStepKind{Unknown,Parameters,DeclareTempTable,SetVariable,SelectIntoTemp,SelectIntoVariable,Insert,Update,Delete,If,ElseIf,Else,Call,SelectFinal}
