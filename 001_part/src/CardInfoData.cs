/*
 * Plain mutable holders describing one catalog printing of a card: its identifiers, set, printing
 * details and main rules text, plus collections for faces, languages, other sets, format
 * legalities and related cards. The collection properties are get-only and start empty, so callers
 * add to them rather than replace them and never see null lists. Nothing here validates or links
 * the values, and the strings are stored as given.
 */
using System.Collections.Generic;

public class CardInfoData {
  public string CatalogID { get; set; }
  public string OracleID { get; set; }
  public string SetID { get; set; }
  public string SetName { get; set; }
  public string SetCode { get; set; }
  public string Rarity { get; set; }
  public string FlavorText { get; set; }
  public string ArtistName { get; set; }
  public string ReleaseDate { get; set; }
  public string Language { get; set; }
  public string Layout { get; set; }
  /// <summary>
  /// FaceCount is stored separately and is not derived from Faces.Count, and nothing here keeps the
  /// two in agreement.
  /// </summary>
  public int FaceCount { get; set; }

  public string CardName { get; set; }
  public string CastingCost { get; set; }
  public string Colors { get; set; }
  public string ColorConnection { get; set; }
  public string TypeClassification { get; set; }
  public string OfficialText { get; set; }
  public string Power { get; set; }
  public string Toughness { get; set; }

  public List<CardInfoAdditionalSetData> AdditionalSets { get; } = new List<CardInfoAdditionalSetData>();
  public List<string> Keywords { get; } = new List<string>();
  public List<CardInfoFaceData> Faces { get; } = new List<CardInfoFaceData>();
  public List<CardInfoLanguageData> Languages { get; } = new List<CardInfoLanguageData>();
  public List<CardInfoFormatData> FormatLegalities { get; } = new List<CardInfoFormatData>();
  public List<CardInfoRelatedCardData> RelatedCards { get; } = new List<CardInfoRelatedCardData>();
}

public class CardInfoFaceData {
  /// <summary>
  /// CardFace is a stored number identifying the face, and no range or ordering is enforced here.
  /// </summary>
  public int CardFace { get; set; }
  public string CardName { get; set; }
  public string ImageURL { get; set; }
  public string CastingCost { get; set; }
  public string Colors { get; set; }
  public string TypeClassification { get; set; }
  public string OfficialText { get; set; }
  public string Power { get; set; }
  public string Toughness { get; set; }
  public string FlavorText { get; set; }
  public string ArtistName { get; set; }
}

public class CardInfoLanguageData {
  public string CatalogID { get; set; }
  public string Language { get; set; }
}

public class CardInfoAdditionalSetData {
  public string CatalogID { get; set; }
  public string SetCode { get; set; }
  public string SetName { get; set; }
}

public class CardInfoFormatData {
  public string Format { get; set; }
  public string Legality { get; set; }
}

public class CardInfoRelatedCardData {
  public string CatalogID { get; set; }
  public string Component { get; set; }
  public string CardName { get; set; }
}
