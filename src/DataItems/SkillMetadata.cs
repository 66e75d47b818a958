/*
 * Enumerations classifying agent attachments, how a skill takes its input, and what kind of output
 * it produces.
 */
namespace AIDesktopTools.DataItems;

public enum AgentAttachmentKind { Image, Text, Word, Pdf, PowerPoint, Spreadsheet, Unsupported }
public enum SkillInputMode { UploadFirst, PromptFirst, ImagePlusPrompt, CaptureFirst, ReferencePair, MultiImage, FileOutput }
public enum SkillOutputKind { None, Image, ImageGrid, Text, File, Model }
