namespace ValheimNpc.Modules { internal static class ModuleVersion { public const string Value = "1.4.1"; } }
