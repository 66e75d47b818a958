/*
 * Maps tool identifiers to readable names in Chinese and English for display, with a Chinese-only
 * accessor for keyword matching.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    public static class AgentToolDisplayNames
    {
        /// <summary>
        /// Keys match case-insensitively; each value is a (Chinese, English) pair. Two keys,
        /// edit_image and ai_redraw, share the English name "Image Edit", so the English name alone
        /// does not identify a tool.
        /// </summary>
        private static readonly Dictionary<string, (string Zh, string En)> Names =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
            {
                // Adding a tool here is all its name needs to show; a tool without an entry is
                // displayed by its raw identifier.
                ["remove_background"] = ("去除背景", "Remove Background"),
                ["remove_watermark"] = ("去除水印", "Remove Watermark"),
                ["edit_image"] = ("图片编辑", "Image Edit"),
                ["text_to_image"] = ("文生图", "Text to Image"),
                ["describe_image"] = ("理解图像", "Image Understanding"),
                ["detail_enhance"] = ("高清放大", "Detail Enhance"),
                ["multi_angle_image"] = ("多角度生成", "Multi-Angle Generate"),
                ["generate_6view"] = ("6视图生成", "6-View Generate"),
                ["pro_text_to_image"] = ("专业文生图", "Pro Text to Image"),
                ["image_analysis"] = ("图片分析", "Image Analysis"),
                ["soft_decoration"] = ("软装分析", "Decor Analysis"),
                ["floor_plan"] = ("平面图布局", "Floor Plan"),
                ["room_design"] = ("旧房改造", "Room Redesign"),
                ["furniture_removal"] = ("家具移除", "Furniture Removal"),
                ["facade_transfer"] = ("立面迁移", "Facade Transfer"),
                ["ai_redraw"] = ("图片修改", "Image Edit"),
                ["nano_banana_pro"] = ("Nano Banana Pro", "Nano Banana Pro"),
                ["material_replace"] = ("材质替换", "Material Replace"),
                ["interior_render"] = ("3D渲染", "3D Render"),
                ["image_to_3d"] = ("图转3D", "Image to 3D"),
                ["fast_3d"] = ("快速3D", "Fast 3D"),
                ["image_to_video"] = ("图转视频", "Image to Video"),
                ["create_pptx"] = ("创建PPT", "Create PPT"),
                ["read_pptx"] = ("读取PPT", "Read PPT"),
                ["create_pptx_from_template"] = ("从模板创建PPT", "PPT from Template"),
                ["apply_pptx_template"] = ("应用PPT模板", "Apply PPT Template"),
                ["edit_pptx"] = ("编辑PPT", "Edit PPT"),
                ["create_docx"] = ("创建Word", "Create Word"),
                ["read_docx"] = ("读取Word", "Read Word"),
                ["read_txt"] = ("读取文本", "Read Text"),
                ["create_xlsx"] = ("创建Excel", "Create Excel"),
                ["read_xlsx"] = ("读取Excel", "Read Excel"),
                ["create_pdf"] = ("创建PDF", "Create PDF"),
                ["read_pdf"] = ("读取PDF", "Read PDF"),
                ["merge_pdf"] = ("合并PDF", "Merge PDF"),
                ["get_selected_image"] = ("获取PPT选中图片", "Get PPT Image"),
                ["replace_image"] = ("替换PPT图片", "Replace PPT Image"),
                ["insert_images"] = ("插入PPT图片", "Insert PPT Images"),
                ["get_slide_info"] = ("获取幻灯片信息", "Get Slide Info"),
                ["get_presentation_info"] = ("获取演示文稿信息", "Get Presentation Info"),
                ["add_slide"] = ("添加幻灯片", "Add Slide"),
                ["set_text"] = ("设置文本", "Set Text"),
                ["export_slide"] = ("导出幻灯片", "Export Slide"),
                ["ppt_add_placeholder"] = ("添加占位符", "Add Placeholder"),
                ["ppt_replace_placeholder"] = ("替换占位符", "Replace Placeholder"),
                ["ppt_insert_beside"] = ("旁边插图", "Insert Beside"),
                ["web_search"] = ("网络搜索", "Web Search"),
            };

        /// <summary>获取当前语言的显示名称。</summary>
        public static string Get(string toolName)
        {
            // Null or empty input is returned as is, so a null name stays null.
            if (string.IsNullOrEmpty(toolName)) return toolName;
            // Unknown tools fall back to their identifier rather than failing, so a non-empty name
            // never yields null.
            if (!Names.TryGetValue(toolName, out var entry)) return toolName;
            // Only the exact language code en-US selects English; any other current language,
            // other English variants included, gets the Chinese name. Example: remove_background
            // gives Remove Background under en-US and the Chinese name otherwise.
            return LanguageManager.CurrentLanguage == "en-US" ? entry.En : entry.Zh;
        }

        /// <summary>获取中文名称（内部关键词匹配用）。</summary>
        public static string GetZh(string toolName)
        {
            // Same null and unknown-name handling as Get.
            if (string.IsNullOrEmpty(toolName)) return toolName;
            if (!Names.TryGetValue(toolName, out var entry)) return toolName;
            // Ignores the current language, so matching against Chinese keywords behaves the same
            // whichever UI language is active.
            return entry.Zh;
        }
    }
}
