/*
 * Declares the AutoMapper maps between this module's entities, the DTOs returned to callers, the
 * input DTOs used to create or update them, and the record cache type. The module loads this
 * profile with validation on, so each map here must pass AutoMapper's configuration check at
 * startup.
 */
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Records;
using Zalvotia.Ics.MixingValveAuth.Records.Ctos;
using Zalvotia.Ics.MixingValveAuth.Records.Dtos;
using AutoMapper;

namespace Zalvotia.Ics.MixingValveAuth;

public class MixingValveAuthApplicationAutoMapperProfile : Profile
{
    public MixingValveAuthApplicationAutoMapperProfile()
    {
        // Current is never filled from the entity. Ignoring it leaves it at its default and keeps
        // it out of the startup validation.
        CreateMap<MixingValveAuthClient, MixingValveAuthClientDto>()
            .ForMember(x=>x.Current,opts=>opts.Ignore());

        // MemberList.Source makes validation check that each input property finds a target, not
        // that each entity property gets filled.
        CreateMap<CreateUpdateMixingValveAuthClientDto, MixingValveAuthClient>(MemberList.Source);

        CreateMap<MixingValveAuthClientCard, MixingValveAuthClientCardDto>();

        CreateMap<CreateMixingValveAuthClientCardDto, MixingValveAuthClientCard>(MemberList.Source);

        CreateMap<UpdateMixingValveAuthClientCardDto, MixingValveAuthClientCard>(MemberList.Source);

        CreateMap<MixingValveAuthRecord, MixingValveAuthRecordDto>();

        CreateMap<CreateMixingValveAuthRecordDto, MixingValveAuthRecord>(MemberList.Source);

        CreateMap<UpdateMixingValveAuthRecordDto, MixingValveAuthRecord>(MemberList.Source);

        CreateMap<MixingValveAuthRecord, MixingValveAuthRecordCto>();

        // Door DTOs get the same treatment as client DTOs: Current is ignored and left at its
        // default.
        CreateMap<MixingValveAuthClientDoor, MixingValveAuthClientDoorDto>()
            .ForMember(x=>x.Current,opts=>opts.Ignore());

        CreateMap<CreateMixingValveAuthClientDoorDto, MixingValveAuthClientDoor>(MemberList.Source);

        CreateMap<UpdateMixingValveAuthClientDoorDto, MixingValveAuthClientDoor>(MemberList.Source);
    }
}
