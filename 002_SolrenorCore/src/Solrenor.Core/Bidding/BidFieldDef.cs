namespace Solrenor.Core.Bidding;

/// <summary>
/// 입찰 초안의 입력칸 정의. FormKeywords는 사이트 양식의 칸 이름에서 이 항목을 알아보는 말,
/// UpworkHint는 금액·기간처럼 사이트가 따로 받는 칸인지.
/// </summary>
public sealed record BidFieldDef(
    string Key, string Label, FieldScope Scope, bool Multiline, string Instruction, string[] FormKeywords,
    bool UpworkHint = false);

/// <summary>Profile: 어느 입찰에나 같은 값(메모리에서 채움). Project: 공고마다 새로 쓰는 값.</summary>
public enum FieldScope
{
    Profile,
    Project,
}
