namespace TelteRex.Models
{
    /// <summary>
    /// 설정 항목의 정의 및 설명을 담는 모델
    /// </summary>
    public class SettingItem
    {
        /// <summary>
        /// Empty string rather than null, so bindings and comparisons need no null check; only
        /// Description may be null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    /// <summary>
    /// 설정 카테고리 모델
    /// </summary>
    public class SettingCategory
    {
        /// <summary>
        /// Every field starts as an empty string, so a new category shows blanks instead of null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
