using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Selnenia.Device.FaceAccess
{
    /// <summary>
    /// Raw capture bytes; the format is whatever the terminal sends.
    /// </summary>
    public delegate void FaceCaptureHandler(byte[] data);
    public delegate void CardCaptureHandler(byte[] data);
    public delegate void PinCaptureHandler(string data);
    public delegate void HumanApproachHandler();
    /// <summary>
    /// Gets only the log ID; the full SystemLog record has to be fetched separately using that ID.
    /// </summary>
    public delegate void SystemLogHandler(long log_id);
    /// <summary>
    /// Gets only the log ID; the full VerificationLog record has to be fetched separately using
    /// that ID.
    /// </summary>
    public delegate void VerificationLogHandler(long log_id);
    public delegate void PinInputCancellationHandler();

    /// <summary>
    /// Numbering starts at 9, not 0, so default(VerifyMode) is 0 and names no member.
    /// </summary>
    public enum VerifyMode
    {
        /// <summary>
        /// 얼굴 또는 카드 또는 비밀번호
        /// </summary>
        FaceOrCardOrPin = 9,

        /// <summary>
        /// 얼굴
        /// </summary>
        Face = 10,

        /// <summary>
        /// 얼굴 & 카드
        /// </summary>
        FaceAndCard = 11,

        /// <summary>
        /// 얼굴 & 비밀번호
        /// </summary>
        FaceAndPin = 12,

        /// <summary>
        /// 얼굴 & 카드 & 비밀번호
        /// </summary>
        FaceAndCardAndPin = 13,
    }

    /// <summary>
    /// Per-time-zone mode whose numbers match VerifyMode where the names agree, so a value can be
    /// cast between the two enums. SystemDefault (0) has no VerifyMode counterpart and must not be
    /// cast.
    /// </summary>
    public enum TzVerifyMode
    {
        /// <summary>
        /// 시스템 기본 설정
        /// </summary>
        SystemDefault = 0,

        /// <summary>
        /// 모든 인증 방식
        /// </summary>
        Any = 9,

        /// <summary>
        /// 얼굴
        /// </summary>
        FaceOnly = VerifyMode.Face,

        /// <summary>
        /// 얼굴 & 카드
        /// </summary>
        FaceAndCard = VerifyMode.FaceAndCard,

        /// <summary>
        /// 얼굴 & 비밀번호
        /// </summary>
        FaceAndPin = VerifyMode.FaceAndPin,

        /// <summary>
        /// 얼굴 & 카드 & 비밀번호
        /// </summary>
        FaceAndCardAndPin = VerifyMode.FaceAndCardAndPin,
    }

    public enum Language
    {
        English = 0,
        Portuguese = 1,
    }

    public enum CaptureMode
    {
        /// <summary>
        /// 카드 및 비밀번호 수집 중단
        /// </summary>
        Idle = 0,

        /// <summary>
        /// 얼굴, 카드, 비밀번호 수집
        /// </summary>
        Contiguous = 1,

        /// <summary>
        /// 얼굴 수집
        /// </summary>
        Single = 2,

        /// <summary>
        /// 카드 ID 또는 비밀번호 수집
        /// </summary>
        Prompt = 3,

        /// <summary>
        /// 얼굴, 카드 ID, 비밀번호 수집
        /// </summary>
        ContiguousPrompt = 4,
    }

    public enum DoorSensorType
    {
        /// <summary>
        /// 설치되지 않음
        /// </summary>
        None = 0,

        /// <summary>
        /// 상시열림형
        /// </summary>
        NormalOpen = 1,

        /// <summary>
        /// 상시닫힘형
        /// </summary>
        NormalClose = 2,
    }

    /// <summary>
    /// The values are indexes, not bit counts: _26 is 0 and _34 is 1.
    /// </summary>
    public enum WiegandType
    {
        _26 = 0,
        _34 = 1,
    }

    /// <summary>
    /// Unknown is -1 so that it stays apart from the two real types, which start at 0.
    /// </summary>
    public enum FirmwareType
    {
        Unknown = -1,

        /// <summary>
        /// 8자리 사용자 ID
        /// </summary>
        UserId_8Digit = 0,

        /// <summary>
        /// 15자리 사용자 ID
        /// </summary>
        UserId_15Digit = 1,
    }

    public enum AttendanceStatus
    {
        /// <summary>
        /// 출근 상태
        /// </summary>
        DutyOn = 0,

        /// <summary>
        /// 퇴근 상태
        /// </summary>
        DutyOff = 1,

        /// <summary>
        /// 초과근무 상태 시작
        /// </summary>
        OvertimeOn = 2,

        /// <summary>
        /// 초과근무 상태 종료
        /// </summary>
        OvertimeOff = 3,

        /// <summary>
        /// 입실
        /// </summary>
        In = 4,

        /// <summary>
        /// 퇴실
        /// </summary>
        Out = 5,
    }

    public enum PhotoSetting
    {
        /// <summary>
        /// 수집하지 않음
        /// </summary>
        None = 0,

        /// <summary>
        /// 등록된 사용자 사진
        /// </summary>
        UserPhoto = 1,

        /// <summary>
        /// 현재 사용자 사진
        /// </summary>
        RealTimeCamera = 2,
    }

    /// <summary>
    /// Flags-style values: each single check is its own bit, so a status can combine them, e.g.
    /// FaceAndCard is 1 | 4 = 5. Failed is 0, so test bits with a mask, not by equality with one
    /// member.
    /// </summary>
    public enum VerificationStatus
    {
        /// <summary>
        /// 인증 실패
        /// </summary>
        Failed = 0,

        /// <summary>
        /// 얼굴 인증 완료
        /// </summary>
        Face = 1 << 0,

        /// <summary>
        /// 방문자 카드 인식 완료
        /// </summary>
        GuestCard = 1 << 1,

        /// <summary>
        /// 등록된 사용자 카드 인식 완료
        /// </summary>
        UserCard = 1 << 2,

        /// <summary>
        /// 비밀번호 인증 완료
        /// </summary>
        Pin = 1 << 3,

        /// <summary>
        /// 마스터 카드 인식 완료
        /// </summary>
        MasterCard = 1 << 4,

        /// <summary>
        /// 서버 인증 완료
        /// </summary>
        Server = 1 << 5,

        /// <summary>
        /// 얼굴 & 카드
        /// </summary>
        FaceAndCard = Face | UserCard,

        /// <summary>
        /// 얼굴 & 비밀번호
        /// </summary>
        FaceAndPin = Face | Pin,

        /// <summary>
        /// 얼굴 & 카드 & 비밀번호
        /// </summary>
        FaceAndCardAndPin = Face | UserCard | Pin,
    }

    /// <summary>
    /// The numbering has gaps (15, 18, 25 to 30, 33, 34 have no member), so a value read from a
    /// terminal may match no name here.
    /// </summary>
    public enum SystemLogType
    {
        /// <summary>
        /// 전원 공급
        /// </summary>
        TurnOn = 0,

        /// <summary>
        /// 사용자 정보 등록
        /// </summary>
        UserAdded = 1,

        /// <summary>
        /// 사용자 정보 변경
        /// </summary>
        UserModified = 2,

        /// <summary>
        /// 사용자 정보 삭제
        /// </summary>
        UserDeleted = 3,

        /// <summary>
        /// 얼굴 정보 등록
        /// </summary>
        FaceAdded = 4,

        /// <summary>
        /// 얼굴 정보 변경
        /// </summary>
        FaceModified = 5,

        /// <summary>
        /// 얼굴 정보 삭제
        /// </summary>
        FaceDeleted = 6,

        /// <summary>
        /// 출입기록 오버플로우로 인한 자동 삭제
        /// </summary>
        LogOverflewAndDeleted = 7,

        /// <summary>
        /// 출입사진 오버플로우로 인한 자동 삭제
        /// </summary>
        PhotoLogOverflewAndDeleted = 8,

        /// <summary>
        /// 시스템 로그 오버플로우로 인한 자동 삭제
        /// </summary>
        SystemLogOverflewAndDeleted = 9,

        /// <summary>
        /// 전원 차단
        /// </summary>
        TurnOff = 10,

        /// <summary>
        /// 비정상 입실 시도
        /// </summary>
        IlgAlarm = 11,

        /// <summary>
        /// Tamper 경고
        /// </summary>
        Tamper = 12,

        /// <summary>
        /// 관리자 메뉴에 들어가기
        /// </summary>
        EnterMenu = 13,

        /// <summary>
        /// 관리자 시스템 설정 변경
        /// </summary>
        SettingChanged = 14,

        /// <summary>
        /// 사용자 비밀번호 등록/수정
        /// </summary>
        SetPWD = 16,

        /// <summary>
        /// 사용자 카드 등록
        /// </summary>
        EnrollCard = 17,

        /// <summary>
        /// 사용자 비밀번호 삭제
        /// </summary>
        DeletePWD = 19,

        /// <summary>
        /// 사용자 카드 삭제
        /// </summary>
        DeleteCard = 20,

        /// <summary>
        /// 등록된 모든 사용자 및 얼굴, 카드, 비밀번호 삭제
        /// </summary>
        DeleteAll = 21,

        /// <summary>
        /// 날짜/시간 변경
        /// </summary>
        SetTime = 22,

        /// <summary>
        /// 공장 초기화
        /// </summary>
        Restore = 23,

        /// <summary>
        /// 모든 로그 삭제
        /// </summary>
        DelAllLog = 24,

        /// <summary>
        /// 잠금장치 해제 시간만큼 도어가 열려있던 경우
        /// </summary>
        DoorOpenTimeoutAlarm = 31,

        /// <summary>
        /// 센서 감지 오류(단말기 뒷면 오픈, 잠금 장치 실패)
        /// </summary>
        IlgOpenAlarm = 32,

        /// <summary>
        /// 사용자 사진 등록
        /// </summary>
        EnrollPhoto = 35,

        /// <summary>
        /// 사용자 사진 삭제
        /// </summary>
        DeletePhoto = 36,
    }

    /// <summary>
    /// 사용자의 버전 관련 정보. 얼굴 정보, 사용자 정보, 카드 정보, 비밀번호 정보에 대한 버전 정보임.
    /// </summary>
    public class UserVersion
    {
        /// <summary>
        /// IDs start at 1, so 0 (the default of long) is never a valid user ID.
        /// </summary>
        public static readonly long MinId = 1;
        /// <summary>
        /// Fifteen nines, the largest ID with 15 digits, matching FirmwareType.UserId_15Digit.
        /// Under UserId_8Digit the usable range is shorter than this.
        /// </summary>
        public static readonly long MaxId = 999999999999999; // 15 Digit

        /// <summary>
        /// Kept within MinId and MaxId.
        /// </summary>
        public long id { get; set; }
        public long version { get; set; }
    }

    /// <summary>
    /// 얼굴 버전 정보
    /// </summary>
    public class FaceVersion
    {
        public long id { get; set; }
        public long version { get; set; }
    }


    /// <summary>
    /// 얼굴 데이터
    /// </summary>
    public class FaceData : FaceVersion
    {
        public byte[] data { get; set; }
    }

    /// <summary>
    /// 단말기에 저장된 사용자 정보
    /// </summary>
    public class UserInfo : UserVersion
    {
        public string name { get; set; }
        /// <summary>
        /// Null leaves that end of the validity period open.
        /// </summary>
        public DateTime? valid_from { get; set; }
        public DateTime? valid_until { get; set; }
        /// <summary>
        /// Five time-zone slots held as bytes, so each is limited to 0 to 255.
        /// </summary>
        public byte timezone1 { get; set; }
        public byte timezone2 { get; set; }
        public byte timezone3 { get; set; }
        public byte timezone4 { get; set; }
        public byte timezone5 { get; set; }
        /// <summary>
        /// Null means no card is set, which is not the same as card ID 0.
        /// </summary>
        public long? card_id { get; set; }
        public string pin { get; set; }
        public bool access_notice { get; set; }
     
    }

    public class VerificationLog
    {
        public long id { get; set; }
        /// <summary>
        /// A failed check may still carry status bits for the steps that did pass.
        /// </summary>
        public long? user { get; set; } // Null이면 검증 실패
        public VerificationStatus status { get; set; }
        public DateTime time { get; set; }
        /// <summary>
        /// Only a flag is stored here; any photo bytes have to be fetched separately.
        /// </summary>
        public bool has_photo { get; set; } // 사진 데이터가 저장되어 있는 경우 true
    }

    public class SystemLog
    {
        public long id { get; set; }
        public DateTime time { get; set; }
        public SystemLogType type { get; set; }
        /// <summary>
        /// Holds a user ID only for the user add, change and delete types; for other types its
        /// meaning is not set here.
        /// </summary>
        public long param1 { get; set; } // 사용자 추가/수정/삭제 시에 대상 사용자의 ID
    }
}
