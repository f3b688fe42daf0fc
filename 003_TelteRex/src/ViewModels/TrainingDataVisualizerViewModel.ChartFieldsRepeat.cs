using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// 학습 데이터 시각화 창 뷰모델.
/// </summary>
public partial class TrainingDataVisualizerViewModel : ViewModelBase
{
    /// <summary>앵커 드래그 팝업의 세로 위치.</summary>
    [ObservableProperty] private double _anchorDragPopupTop;

    /// <summary>차트 포인터 hover 정보 표시 여부.</summary>
    [ObservableProperty] private bool _isChartHoverVisible;

    /// <summary>차트 포인터 hover 툴팁 텍스트.</summary>
    [ObservableProperty] private string _chartHoverText = string.Empty;

    /// <summary>차트 포인터 hover 위치 X.</summary>
    [ObservableProperty] private double _chartHoverX;

    /// <summary>차트 포인터 hover 위치 Y.</summary>
    [ObservableProperty] private double _chartHoverY;

    /// <summary>hover 닷 위치 X.</summary>
    [ObservableProperty] private double _chartHoverDotLeft;

    /// <summary>hover 닷 위치 Y.</summary>
    [ObservableProperty] private double _chartHoverDotTop;

    /// <summary>hover 툴팁 위치 X.</summary>
    [ObservableProperty] private double _chartHoverLabelLeft;

    /// <summary>hover 툴팁 위치 Y.</summary>
    [ObservableProperty] private double _chartHoverLabelTop;

    /// <summary>차트에 그릴 라인의 Points 컬렉션.</summary>
    [ObservableProperty] private PointCollection _linePoints;

    /// <summary>합성 라인 Points 컬렉션.</summary>
    [ObservableProperty] private PointCollection _syntheticLinePoints;

    /// <summary>압축기 실제 Speed 시계열 라인 Points.</summary>
    [ObservableProperty] private PointCollection _actualSpeedLinePoints;

    /// <summary>Surge 시계열 라인 Points.</summary>
    [ObservableProperty] private PointCollection _surgeLinePoints;

    /// <summary>Choke 시계열 라인 Points.</summary>
    [ObservableProperty] private PointCollection _chokeLinePoints;

    /// <summary>압축기 실제 Power 시계열 라인 Points.</summary>
    [ObservableProperty] private PointCollection _actualPowerLinePoints;

    /// <summary>압축기 요청된 Power 시계열 라인 Points.</summary>
    [ObservableProperty] private PointCollection _requestedPowerLinePoints;

    /// <summary>앵커 스플라인 라인 Points.</summary>
    [ObservableProperty] private PointCollection _anchorSplinePoints;

    /// <summary>이전 State 트랜지션 정보 텍스트.</summary>
    [ObservableProperty] private string _prevTransitionInfo;

    /// <summary>다음 State 트랜지션 정보 텍스트.</summary>
    [ObservableProperty] private string _nextTransitionInfo;

    /// <summary>트랜지션 경고 플래그.</summary>
    [ObservableProperty] private bool _hasTransitionWarning;

    /// <summary>행동 테이블 소스 상태 라벨.</summary>
    [ObservableProperty] private string _behaviorTableStatus;

    /// <summary>행동 테이블 경로.</summary>
    [ObservableProperty] private string _behaviorTablePath;

    /// <summary>행동 테이블 저장 경로.</summary>
    [ObservableProperty] private string _behaviorTableSavePath;

    /// <summary>행동 테이블 폴백 사용 여부.</summary>
    [ObservableProperty] private bool _isBehaviorTableFallback;

    /// <summary>행동 테이블 소스 모드.</summary>
    [ObservableProperty] private CompressorBehaviorTableSourceMode _behaviorTableSourceMode;

    /// <summary>모델 프로파일 상태 라벨.</summary>
    [ObservableProperty] private string _modelProfileStatus;

    /// <summary>모델 프로파일 경로.</summary>
    [ObservableProperty] private string _modelProfilePath;

    /// <summary>
    /// 기본 모델로 폴백 중일 경우 true.
    /// </summary>
    [ObservableProperty] private bool _isModelProfileFallback;

    /// <summary>
    /// 엔지니어링 튜닝 표시 제어.
    /// </summary>
    [ObservableProperty] private bool _isEngineeringTuningEnabled;

    /// <summary>상태 체류 시간(초).</summary>
    [ObservableProperty] private double _stateDurationSeconds;

    /// <summary>
    /// true 면 Y축 범위 자동, false 면 수동 범위 사용.
    /// </summary>
    [ObservableProperty] private bool _yAxisAutoScale;

    /// <summary>수동 Y축 최대.</summary>
    [ObservableProperty] private double _yAxisMaxOverride;

    /// <summary>수동 Y축 최소.</summary>
    [ObservableProperty] private double _yAxisMinOverride;

    /// <summary>
    /// 학습 모델 영역 펼침 상태(true=펼침, false=접힘).
    /// </summary>
    [ObservableProperty] private bool _trainedModelExpanded;
}
