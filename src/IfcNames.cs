/*
 * Holds fixed schema name data as static members: one constant string of digits and three string
 * arrays, each built by splitting a space-separated literal. Entities lists schema entity names,
 * PropertyTypes lists the value types a property can carry (bare measure names mixed with some
 * entity names), and ValueTypes lists six kinds of property value. The arrays are built once, in
 * textual order, when the class's static fields are initialized. There are no methods and no
 * shared state besides the array contents. An entry's position in each array comes only from the
 * literal text, so inserting, removing or reordering a name moves the index of every later entry.
 */
using System;

namespace IxtaTix
{
  /// <summary>
  /// Being static, the class cannot be instantiated or inherited. Every member is reached through
  /// the type name, and the whole class is a holder for data built at type initialization.
  /// </summary>
  public static class IfcNames
  {
    /// <summary>
    /// As a const, this value is copied into every assembly that references it when that assembly
    /// is compiled. After editing the string, any code in other assemblies that uses it must be
    /// rebuilt, or it keeps the old digits. The string holds only digits and no separators, so code
    /// that reads it works character by character rather than by splitting.
    /// </summary>
    public const string SchemaMask = "170776776660667767674444444441717111111771711707770776677747274417767774767777777744766607317677376440466676766674417666777777106766777667111177406776772766076767767671177077771767111076767676677067764467671664070007704477117677777777647777667144177717111117044770447767777777617777772361177167676744477170111067661674467167677776777777771661116767666166771776667677777774447677777777716767677776767777777777710761776171116677777444444777776706701744666646666677776744766677776777777777144444717700706744776667777676666676671771166727700644744671744777774774147271177766777744677777777766767777777277407776774747771716611767707376777717776176717671777777776776666673670777467771477444777616677776600001047477767676470701777677177177777741717777771777707767767677716071147717776607677777666676177447671767166444747744671146677774444764777227766711767100176677667640677776077777677767717667767777777771777177167776177776776706776007707770777767671767767677666777644616677777717744776146711777644674477706477671767666677076774471774467776727767177723667077677";

    /// <summary>
    /// Built by joining many string literals and splitting the result on single spaces. Every
    /// literal chunk ends with a space so that names from adjacent chunks do not run together:
    /// without the space after "IfcAdvancedBrep ", the result would hold the single entry
    /// "IfcAdvancedBrepIfcAdvancedBrepWithVoids". The final chunk's trailing space leaves an empty
    /// last piece, which RemoveEmptyEntries drops. The order ignores letter case: IfcBridgePart
    /// comes before IfcBSplineCurve, and IfcClothoid before IfcCMDocPackage, so the array is not in
    /// ordinal order. Readonly fixes only the array reference; its elements can still be replaced
    /// through it.
    /// </summary>
    public static readonly string[] Entities = ("Ifc2DCompositeCurve IfcActionRequest IfcActionTimeControl IfcActor IfcActorRole IfcActuator IfcActuatorType IfcAddress IfcAdvancedBrep " +
"IfcAdvancedBrepWithVoids IfcAdvancedFace IfcAirFilter IfcAirTerminal IfcAirTerminalBox " +
"IfcAirTerminalBoxType IfcAirTerminalType IfcAirToAirHeatRecovery IfcAirToAirHeatRecoveryType " +
"IfcAlarm IfcAlarmType IfcAlignment IfcAlignmentCant IfcAlignmentCantSegment " +
"IfcAlignmentHorizontal IfcAlignmentHorizontalSegment IfcAlignmentParameterSegment IfcAlignmentSegment " +
"IfcAlignmentVertical IfcAlignmentVerticalSegment IfcAngularDimension IfcAnnotation " +
"IfcAnnotationCurveOccurrence IfcAnnotationFillArea IfcAnnotationFillAreaOccurrence IfcAnnotationOccurrence " +
"IfcAnnotationSurface IfcAnnotationSurfaceOccurrence IfcAnnotationSymbolOccurrence IfcAnnotationTextOccurrence " +
"IfcApplication IfcAppliedValue IfcAppliedValueRelationship IfcApproval IfcApprovalActorRelationship " +
"IfcApprovalPropertyRelationship IfcApprovalRelationship IfcApprovalUsage IfcArbitraryClosedProfileDef " +
"IfcArbitraryOpenProfileDef IfcArbitraryProfileDefWithVoids IfcAssessory IfcAsset IfcAsymmetricIShapeProfileDef " +
"IfcAudioVisualAppliance IfcAudioVisualApplianceType IfcAxis1Placement IfcAxis2Placement2D IfcAxis2Placement3D " +
"IfcAxis2PlacementLinear IfcBeam IfcBeamStandardCase IfcBeamType IfcBearing " +
"IfcBearingType IfcBezierCurve IfcBlobTexture IfcBlock IfcBoiler " +
"IfcBoilerType IfcBooleanClippingResult IfcBooleanResult IfcBorehole IfcBoundaryCondition " +
"IfcBoundaryCurve IfcBoundaryEdgeCondition IfcBoundaryFaceCondition IfcBoundaryNodeCondition IfcBoundaryNodeConditionWarping " +
"IfcBoundedCurve IfcBoundedSurface IfcBoundingBox IfcBoxedHalfSpace IfcBridge " +
"IfcBridgePart IfcBSplineCurve IfcBSplineCurveWithKnots IfcBSplineSurface IfcBSplineSurfaceWithKnots " +
"IfcBudget IfcBuilding IfcBuildingElement IfcBuildingElementComponent IfcBuildingElementPart " +
"IfcBuildingElementPartType IfcBuildingElementProxy IfcBuildingElementProxyType IfcBuildingElementType IfcBuildingStorey " +
"IfcBuildingSystem IfcBuiltElement IfcBuiltElementType IfcBuiltIn IfcBuiltSystem " +
"IfcBurner IfcBurnerType IfcCableCarrierFitting IfcCableCarrierFittingType IfcCableCarrierSegment " +
"IfcCableCarrierSegmentType IfcCableFitting IfcCableFittingType IfcCableSegment IfcCableSegmentType " +
"IfcCaissonFoundation IfcCaissonFoundationType IfcCalendarDate IfcCartesianPoint IfcCartesianPointList " +
"IfcCartesianPointList2D IfcCartesianPointList3D IfcCartesianTransformationOperator IfcCartesianTransformationOperator2D IfcCartesianTransformationOperator2DnonUniform " +
"IfcCartesianTransformationOperator3D IfcCartesianTransformationOperator3DnonUniform IfcCenterLineProfileDef IfcChamferEdgeFeature IfcChangeOrder " +
"IfcChiller IfcChillerType IfcChimney IfcChimneyType IfcCircle " +
"IfcCircleHollowProfileDef IfcCircleProfileDef IfcCivilElement IfcCivilElementType IfcClassification " +
"IfcClassificationItem IfcClassificationItemRelationship IfcClassificationNotation IfcClassificationNotationFacet IfcClassificationReference " +
"IfcClosedShell IfcClothoid IfcCMDocPackage IfcCoil IfcCoilType " +
"IfcColourRgb IfcColourRgbList IfcColourSpecification IfcColumn IfcColumnStandardCase " +
"IfcColumnType IfcCommunicationsAppliance IfcCommunicationsApplianceType IfcCompartment IfcComplexProperty " +
"IfcComplexPropertyTemplate IfcCompositeCurve IfcCompositeCurveOnSurface IfcCompositeCurveSegment IfcCompositeProfileDef " +
"IfcCompressor IfcCompressorType IfcCondenser IfcCondenserType IfcCondition " +
"IfcConditionCriterion IfcConic IfcConnectedFaceSet IfcConnectionConstraint IfcConnectionCurveGeometry " +
"IfcConnectionGeometry IfcConnectionPointEccentricity IfcConnectionPointGeometry IfcConnectionPortGeometry IfcConnectionSurfaceGeometry " +
"IfcConnectionVolumeGeometry IfcConstraint IfcConstraintAggregationRelationship IfcConstraintClassificationRelationship IfcConstraintRelationship " +
"IfcConstraintUsage IfcConstructionEquipmentResource IfcConstructionEquipmentResourceType IfcConstructionMaterialResource IfcConstructionMaterialResourceType " +
"IfcConstructionProductResource IfcConstructionProductResourceType IfcConstructionResource IfcConstructionResourceType IfcContext " +
"IfcContextDependentUnit IfcControl IfcControlElement IfcController IfcControllerType " +
"IfcConversionBasedUnit IfcConversionBasedUnitWithOffset IfcConveyorSegment IfcConveyorSegmentType IfcCooledBeam " +
"IfcCooledBeamType IfcCoolingTower IfcCoolingTowerType IfcCoordinatedUniversalTimeOffset IfcCoordinateOperation " +
"IfcCoordinateReferenceSystem IfcCosineSpiral IfcCost IfcCostItem IfcCostModifier " +
"IfcCostModifierValue IfcCostQuantity IfcCostSchedule IfcCostValue IfcCostValueRelationship " +
"IfcCourse IfcCourseType IfcCovering IfcCoveringType IfcCraneRailAShapeProfileDef " +
"IfcCraneRailFShapeProfileDef IfcCrewResource IfcCrewResourceType IfcCsgPrimitive3D IfcCsgSolid " +
"IfcCShapeProfileDef IfcCurrencyRelationship IfcCurtainWall IfcCurtainWallType IfcCurve " +
"IfcCurveBoundedPlane IfcCurveBoundedSurface IfcCurveSegment IfcCurveStyle IfcCurveStyleFont " +
"IfcCurveStyleFontAndScaling IfcCurveStyleFontPattern IfcCylindricalSurface IfcDamper IfcDamperType " +
"IfcDateAndTime IfcDeepFoundation IfcDeepFoundationType IfcDefinedSymbol IfcDerivedProfileDef " +
"IfcDerivedUnit IfcDerivedUnitElement IfcDiameterDimension IfcDimensionalExponents IfcDimensionCalloutRelationship " +
"IfcDimensionCurve IfcDimensionCurveDirectedCallout IfcDimensionCurveTerminator IfcDimensionPair IfcDirection " +
"IfcDirectionalLightSource IfcDirectrixCurveSweptAreaSolid IfcDirectrixDerivedReferenceSweptAreaSolid IfcDiscreteAccessory IfcDiscreteAccessoryType " +
"IfcDiscreteElement IfcDistributionBoard IfcDistributionBoardType IfcDistributionChamberElement IfcDistributionChamberElementType " +
"IfcDistributionCircuit IfcDistributionControlElement IfcDistributionControlElementType IfcDistributionElement IfcDistributionElementType " +
"IfcDistributionFlowElement IfcDistributionFlowElementType IfcDistributionPort IfcDistributionSystem IfcDocumentElectronicFormat " +
"IfcDocumentInformation IfcDocumentInformationRelationship IfcDocumentReference IfcDoor IfcDoorLiningProperties " +
"IfcDoorPanelProperties IfcDoorStandardCase IfcDoorStyle IfcDoorType IfcDraughtingCallout " +
"IfcDraughtingCalloutRelationship IfcDraughtingPreDefinedColour IfcDraughtingPreDefinedCurveFont IfcDraughtingPreDefinedTextFont IfcDuctFitting " +
"IfcDuctFittingType IfcDuctSegment IfcDuctSegmentType IfcDuctSilencer IfcDuctSilencerType " +
"IfcEarthworksCut IfcEarthworksElement IfcEarthworksFill IfcEdge IfcEdgeCurve " +
"IfcEdgeFeature IfcEdgeLoop IfcElectricalAppliance IfcElectricalBaseProperties IfcElectricalCircuit " +
"IfcElectricalElement IfcElectricalExtendedProperties IfcElectricAppliance IfcElectricApplianceType IfcElectricDistributionBoard " +
"IfcElectricDistributionBoardType IfcElectricDistributionPoint IfcElectricFlowStorageDevice IfcElectricFlowStorageDeviceType IfcElectricFlowTreatmentDevice " +
"IfcElectricFlowTreatmentDeviceType IfcElectricGenerator IfcElectricGeneratorType IfcElectricHeaterType IfcElectricMotor " +
"IfcElectricMotorType IfcElectricTimeControl IfcElectricTimeControlType IfcElement IfcElementarySurface " +
"IfcElementAssembly IfcElementAssemblyType IfcElementComponent IfcElementComponentType IfcElementQuantity " +
"IfcElementType IfcEllipse IfcEllipseProfileDef IfcEnergyConversionDevice IfcEnergyConversionDeviceType " +
"IfcEnergyProperties IfcEngine IfcEngineType IfcEnvironmentalImpactValue IfcEquipmentElement " +
"IfcEquipmentStandard IfcEvaporativeCooler IfcEvaporativeCoolerType IfcEvaporator IfcEvaporatorType " +
"IfcEvent IfcEventTime IfcEventType IfcExtendedMaterialProperties IfcExtendedProperties " +
"IfcExternalInformation IfcExternallyDefinedHatchStyle IfcExternallyDefinedSurfaceStyle IfcExternallyDefinedSymbol IfcExternallyDefinedTextFont " +
"IfcExternalReference IfcExternalReferenceRelationship IfcExternalSpatialElement IfcExternalSpatialStructureElement IfcExtrudedAreaSolid " +
"IfcExtrudedAreaSolidTapered IfcFace IfcFaceBasedSurfaceModel IfcFaceBound IfcFaceOuterBound " +
"IfcFaceSurface IfcFacetedBrep IfcFacetedBrepWithVoids IfcFacility IfcFacilityPart " +
"IfcFacilityPartCommon IfcFailureConnectionCondition IfcFan IfcFanType IfcFastener " +
"IfcFastenerType IfcFeatureElement IfcFeatureElementAddition IfcFeatureElementSubtraction IfcFillAreaStyle " +
"IfcFillAreaStyleHatching IfcFillAreaStyleTiles IfcFillAreaStyleTileSymbolWithStyle IfcFilter IfcFilterType " +
"IfcFireSuppressionTerminal IfcFireSuppressionTerminalType IfcFixedReferenceSweptAreaSolid IfcFlowController IfcFlowControllerType " +
"IfcFlowFitting IfcFlowFittingType IfcFlowInstrument IfcFlowInstrumentType IfcFlowMeter " +
"IfcFlowMeterType IfcFlowMovingDevice IfcFlowMovingDeviceType IfcFlowSegment IfcFlowSegmentType " +
"IfcFlowStorageDevice IfcFlowStorageDeviceType IfcFlowTerminal IfcFlowTerminalType IfcFlowTreatmentDevice " +
"IfcFlowTreatmentDeviceType IfcFluidFlowProperties IfcFluidMovingDevice IfcFooting IfcFootingType " +
"IfcFuelProperties IfcFurnishingElement IfcFurnishingElementType IfcFurniture IfcFurnitureStandard " +
"IfcFurnitureType IfcGasTerminalType IfcGeneralMaterialProperties IfcGeneralProfileProperties IfcGeographicElement " +
"IfcGeographicElementType IfcGeometricCurveSet IfcGeometricRepresentationContext IfcGeometricRepresentationItem IfcGeometricRepresentationSubContext " +
"IfcGeometricSet IfcGeomodel IfcGeoslice IfcGeotechnicalAssembly IfcGeotechnicalElement " +
"IfcGeotechnicalStratum IfcGradientCurve IfcGrid IfcGridAxis IfcGridPlacement " +
"IfcGroup IfcHalfSpaceSolid IfcHeatExchanger IfcHeatExchangerType IfcHeatTransferDevice " +
"IfcHumidifier IfcHumidifierType IfcHydronicHeater IfcHygroscopicMaterialProperties IfcImageTexture " +
"IfcImpactProtectionDevice IfcImpactProtectionDeviceType IfcIndexedColourMap IfcIndexedPolyCurve IfcIndexedPolygonalFace " +
"IfcIndexedPolygonalFaceWithVoids IfcIndexedPolygonalTextureMap IfcIndexedTextureMap IfcIndexedTriangleTextureMap IfcInterceptor " +
"IfcInterceptorType IfcIntersectionCurve IfcInventory IfcIrregularTimeSeries IfcIrregularTimeSeriesValue " +
"IfcIShapeProfileDef IfcJunctionBox IfcJunctionBoxType IfcKerb IfcKerbType " +
"IfcLaborResource IfcLaborResourceType IfcLagTime IfcLamp IfcLampType " +
"IfcLibraryInformation IfcLibraryReference IfcLightDistributionData IfcLightFixture IfcLightFixtureType " +
"IfcLightIntensityDistribution IfcLightSource IfcLightSourceAmbient IfcLightSourceDirectional IfcLightSourceGoniometric " +
"IfcLightSourcePositional IfcLightSourceSpot IfcLine IfcLinearDimension IfcLinearElement " +
"IfcLinearPlacement IfcLinearPositioningElement IfcLiquidTerminal IfcLiquidTerminalType IfcLocalPlacement " +
"IfcLocalTime IfcLoop IfcLShapeProfileDef IfcMaintenanceRecord IfcMaintenanceWorkOrder " +
"IfcManifoldSolidBrep IfcManufacturerInformation IfcMapConversion IfcMappedItem IfcMarineFacility " +
"IfcMarinePart IfcMaterial IfcMaterialClassificationRelationship IfcMaterialConstituent IfcMaterialConstituentSet " +
"IfcMaterialDefinition IfcMaterialDefinitionRepresentation IfcMaterialLayer IfcMaterialLayerSet IfcMaterialLayerSetUsage " +
"IfcMaterialLayerWithOffsets IfcMaterialList IfcMaterialProfile IfcMaterialProfileSet IfcMaterialProfileSetUsage " +
"IfcMaterialProfileSetUsageTapering IfcMaterialProfileWithOffsets IfcMaterialProperties IfcMaterialRelationship IfcMaterialUsageDefinition " +
"IfcMeasureWithUnit IfcMechanicalConcreteMaterialProperties IfcMechanicalFastener IfcMechanicalFastenerType IfcMechanicalMaterialProperties " +
"IfcMechanicalSteelMaterialProperties IfcMedicalDevice IfcMedicalDeviceType IfcMember IfcMemberStandardCase " +
"IfcMemberType IfcMetric IfcMetricBenchmark IfcMetricValue IfcMirroredProfileDef " +
"IfcMobileTelecommunicationsAppliance IfcMobileTelecommunicationsApplianceType IfcMonetaryUnit IfcMooringDevice IfcMooringDeviceType " +
"IfcMotorConnection IfcMotorConnectionType IfcMove IfcNamedUnit IfcNavigationElement " +
"IfcNavigationElementType IfcObject IfcObjectDefinition IfcObjective IfcObjectPlacement " +
"IfcOccupant IfcOffsetCurve IfcOffsetCurve2D IfcOffsetCurve3D IfcOffsetCurveByDistances " +
"IfcOneDirectionRepeatFactor IfcOpenCrossProfileDef IfcOpeningElement IfcOpeningStandardCase IfcOpenShell " +
"IfcOpticalMaterialProperties IfcOrderAction IfcOrganization IfcOrganizationRelationship IfcOrientedEdge " +
"IfcOuterBoundaryCurve IfcOutlet IfcOutletType IfcOwnerHistory IfcParameterizedProfileDef " +
"IfcPath IfcPavement IfcPavementType IfcPcurve IfcPerformanceHistory " +
"IfcPermeableCoveringProperties IfcPermit IfcPerson IfcPersonAndOrganization IfcPhysicalComplexQuantity " +
"IfcPhysicalQuantity IfcPhysicalSimpleQuantity IfcPile IfcPileType IfcPipeFitting " +
"IfcPipeFittingType IfcPipeSegment IfcPipeSegmentType IfcPixelTexture IfcPlacement " +
"IfcPlanarBox IfcPlanarExtent IfcPlane IfcPlate IfcPlateStandardCase " +
"IfcPlateType IfcPoint IfcPointByDistanceExpression IfcPointLightSource IfcPointOnCurve " +
"IfcPointOnSurface IfcPolygonalBoundedHalfSpace IfcPolygonalFaceSet IfcPolyline IfcPolyLoop " +
"IfcPolynomialCurve IfcPort IfcPositioningElement IfcPostalAddress IfcPreDefinedColour " +
"IfcPreDefinedCurveFont IfcPreDefinedDimensionSymbol IfcPreDefinedItem IfcPreDefinedPointMarkerSymbol IfcPreDefinedProperties " +
"IfcPreDefinedPropertySet IfcPreDefinedSymbol IfcPreDefinedTerminatorSymbol IfcPreDefinedTextFont IfcPresentationItem " +
"IfcPresentationLayerAssignment IfcPresentationLayerWithStyle IfcPresentationLightSource IfcPresentationStyle IfcPresentationStyleAssignment " +
"IfcProcedure IfcProcedureType IfcProcess IfcProduct IfcProductDefinitionShape " +
"IfcProductRepresentation IfcProductsOfCombustionProperties IfcProfileDef IfcProfileProperties IfcProject " +
"IfcProjectedCRS IfcProjectionCurve IfcProjectionElement IfcProjectLibrary IfcProjectOrder " +
"IfcProjectOrderRecord IfcProperty IfcPropertyAbstraction IfcPropertyBoundedValue IfcPropertyConstraintRelationship " +
"IfcPropertyDefinition IfcPropertyDependencyRelationship IfcPropertyEnumeratedValue IfcPropertyEnumeration IfcPropertyListValue " +
"IfcPropertyReferenceValue IfcPropertySet IfcPropertySetDefinition IfcPropertySetTemplate IfcPropertySingleValue " +
"IfcPropertyTableValue IfcPropertyTemplate IfcPropertyTemplateDefinition IfcProtectiveDevice IfcProtectiveDeviceTrippingUnit " +
"IfcProtectiveDeviceTrippingUnitType IfcProtectiveDeviceType IfcProxy IfcPump IfcPumpType " +
"IfcPurchaseOrder IfcQuantityArea IfcQuantityCount IfcQuantityLength IfcQuantityNumber " +
"IfcQuantitySet IfcQuantityTime IfcQuantityVolume IfcQuantityWeight IfcRadiusDimension " +
"IfcRail IfcRailing IfcRailingType IfcRailType IfcRailway " +
"IfcRailwayPart IfcRamp IfcRampFlight IfcRampFlightType IfcRampType " +
"IfcRationalBezierCurve IfcRationalBSplineCurveWithKnots IfcRationalBSplineSurfaceWithKnots IfcRectangleHollowProfileDef IfcRectangleProfileDef " +
"IfcRectangularPyramid IfcRectangularTrimmedSurface IfcRecurrencePattern IfcReference IfcReferenceEdge " +
"IfcReferenceFace IfcReferenceGeometry IfcReferencesCostDocument IfcReferencesValueDocument IfcReferenceVertex " +
"IfcReferent IfcRegularTimeSeries IfcReinforcedSoil IfcReinforcementBarProperties IfcReinforcementDefinitionProperties " +
"IfcReinforcingBar IfcReinforcingBarType IfcReinforcingElement IfcReinforcingElementType IfcReinforcingMesh " +
"IfcReinforcingMeshType IfcRelAdheresToElement IfcRelAggregates IfcRelAggregatesResources IfcRelAssigns " +
"IfcRelAssignsFMStandard IfcRelAssignsTasks IfcRelAssignsToActor IfcRelAssignsToControl IfcRelAssignsToGroup " +
"IfcRelAssignsToGroupByFactor IfcRelAssignsToProcess IfcRelAssignsToProduct IfcRelAssignsToProjectOrder IfcRelAssignsToResource " +
"IfcRelAssociates IfcRelAssociatesAppliedValue IfcRelAssociatesApproval IfcRelAssociatesClassification IfcRelAssociatesConstraint " +
"IfcRelAssociatesDocument IfcRelAssociatesLibrary IfcRelAssociatesMaterial IfcRelAssociatesProfileDef IfcRelAssociatesProfileProperties " +
"IfcRelationship IfcRelaxation IfcRelConnects IfcRelConnectsElements IfcRelConnectsPathElements " +
"IfcRelConnectsPorts IfcRelConnectsPortToElement IfcRelConnectsStructuralActivity IfcRelConnectsStructuralElement IfcRelConnectsStructuralMember " +
"IfcRelConnectsWithEccentricity IfcRelConnectsWithRealizingElements IfcRelContainedInSpatialStructure IfcRelCostsObjects IfcRelCoversBldgElements " +
"IfcRelCoversSpaces IfcRelDeclares IfcRelDecomposes IfcRelDefines IfcRelDefinesByObject " +
"IfcRelDefinesByProperties IfcRelDefinesByTemplate IfcRelDefinesByType IfcRelFillsElement IfcRelFlowControlElements " +
"IfcRelInteractionRequirements IfcRelInterferesElements IfcRelMaintenanceEvent IfcRelNests IfcRelOccupiesSpaces " +
"IfcRelOverridesProperties IfcRelPositions IfcRelProjectsElement IfcRelReferencedInSpatialStructure IfcRelSchedulesCostItems " +
"IfcRelSequence IfcRelServicesBuildings IfcRelSpaceBoundary IfcRelSpaceBoundary1stLevel IfcRelSpaceBoundary2ndLevel " +
"IfcRelUsesResource IfcRelVoidsElement IfcReparametrisedCompositeCurveSegment IfcRepresentation IfcRepresentationContext " +
"IfcRepresentationItem IfcRepresentationMap IfcResource IfcResourceApprovalRelationship IfcResourceConstraintRelationship " +
"IfcResourceLevelRelationship IfcResourceTime IfcRevolvedAreaSolid IfcRevolvedAreaSolidTapered IfcRibPlateProfileProperties " +
"IfcRightCircularCone IfcRightCircularCylinder IfcRoad IfcRoadPart IfcRoof " +
"IfcRoofType IfcRoot IfcRoundedEdgeFeature IfcRoundedRectangleProfileDef IfcSanitaryTerminal " +
"IfcSanitaryTerminalType IfcScheduleTimeControl IfcSchedulingTime IfcSeamCurve IfcSecondOrderPolynomialSpiral " +
"IfcSectionedSolid IfcSectionedSolidHorizontal IfcSectionedSpine IfcSectionedSurface IfcSectionProperties " +
"IfcSectionReinforcementProperties IfcSegment IfcSegmentedReferenceCurve IfcSensor IfcSensorType " +
"IfcServiceLife IfcServiceLifeFactor IfcSeventhOrderPolynomialSpiral IfcShadingDevice IfcShadingDeviceType " +
"IfcShapeAspect IfcShapeModel IfcShapeRepresentation IfcShellBasedSurfaceModel IfcSign " +
"IfcSignal IfcSignalType IfcSignType IfcSimpleProperty IfcSimplePropertyTemplate " +
"IfcSineSpiral IfcSite IfcSIUnit IfcSlab IfcSlabElementedCase " +
"IfcSlabStandardCase IfcSlabType IfcSlippageConnectionCondition IfcSolarDevice IfcSolarDeviceType " +
"IfcSolidModel IfcSoundProperties IfcSoundValue IfcSpace IfcSpaceHeater " +
"IfcSpaceHeaterType IfcSpaceProgram IfcSpaceProgramGroup IfcSpaceThermalLoad IfcSpaceThermalLoadProperties " +
"IfcSpaceType IfcSpatialElement IfcSpatialElementType IfcSpatialStructureElement IfcSpatialStructureElementType " +
"IfcSpatialZone IfcSpatialZoneType IfcSphere IfcSphericalSurface IfcSpiral " +
"IfcSpotLightSource IfcStackTerminal IfcStackTerminalType IfcStair IfcStairFlight " +
"IfcStairFlightType IfcStairType IfcStorageDevice IfcStructuralAction IfcStructuralActivity " +
"IfcStructuralAnalysisModel IfcStructuralConnection IfcStructuralConnectionCondition IfcStructuralCurveAction IfcStructuralCurveConnection " +
"IfcStructuralCurveMember IfcStructuralCurveMemberVarying IfcStructuralCurveReaction IfcStructuralItem IfcStructuralLinearAction " +
"IfcStructuralLinearActionVarying IfcStructuralLoad IfcStructuralLoadCase IfcStructuralLoadConfiguration IfcStructuralLoadGroup " +
"IfcStructuralLoadLinearForce IfcStructuralLoadOrResult IfcStructuralLoadPlanarForce IfcStructuralLoadSingleDisplacement IfcStructuralLoadSingleDisplacementDistortion " +
"IfcStructuralLoadSingleForce IfcStructuralLoadSingleForceWarping IfcStructuralLoadStatic IfcStructuralLoadTemperature IfcStructuralMember " +
"IfcStructuralPlanarAction IfcStructuralPlanarActionVarying IfcStructuralPointAction IfcStructuralPointConnection IfcStructuralPointReaction " +
"IfcStructuralProfileProperties IfcStructuralReaction IfcStructuralResultGroup IfcStructuralSteelProfileProperties IfcStructuralSurfaceAction " +
"IfcStructuralSurfaceConnection IfcStructuralSurfaceMember IfcStructuralSurfaceMemberVarying IfcStructuralSurfaceReaction IfcStructuredDimensionCallout " +
"IfcStyledItem IfcStyledRepresentation IfcStyleModel IfcSubContractResource IfcSubContractResourceType " +
"IfcSubedge IfcSurface IfcSurfaceCurve IfcSurfaceCurveSweptAreaSolid IfcSurfaceExtendedProperties " +
"IfcSurfaceFeature IfcSurfaceOfLinearExtrusion IfcSurfaceOfRevolution IfcSurfaceReinforcementArea IfcSurfaceRenderingProperties " +
"IfcSurfaceShadingProperties IfcSurfaceStyle IfcSurfaceStyleLighting IfcSurfaceStyleProperties IfcSurfaceStyleRefraction " +
"IfcSurfaceStyleRendering IfcSurfaceStyleShading IfcSurfaceStyleUsage IfcSurfaceStyleWithTextures IfcSurfaceTexture " +
"IfcSweptAreaSolid IfcSweptDiskSolid IfcSweptDiskSolidPolygonal IfcSweptSurface IfcSwitchingDevice " +
"IfcSwitchingDeviceType IfcSymbolStyle IfcSystem IfcSystemFurnitureElement IfcSystemFurnitureElementType " +
"IfcTable IfcTableColumn IfcTableRow IfcTank IfcTankType " +
"IfcTask IfcTaskTime IfcTaskTimeRecurring IfcTaskType IfcTelecomAddress " +
"IfcTendon IfcTendonAnchor IfcTendonAnchorType IfcTendonConduit IfcTendonConduitType " +
"IfcTendonType IfcTerminatorSymbol IfcTessellatedFaceSet IfcTessellatedItem IfcTextLiteral " +
"IfcTextLiteralWithExtent IfcTextStyle IfcTextStyleFontModel IfcTextStyleForDefinedFont IfcTextStyleTextModel " +
"IfcTextStyleWithBoxCharacteristics IfcTextureCoordinate IfcTextureCoordinateGenerator IfcTextureCoordinateIndices IfcTextureCoordinateIndicesWithVoids " +
"IfcTextureMap IfcTextureVertex IfcTextureVertexList IfcThermalMaterialProperties IfcThirdOrderPolynomialSpiral " +
"IfcTimePeriod IfcTimeSeries IfcTimeSeriesReferenceRelationship IfcTimeSeriesSchedule IfcTimeSeriesValue " +
"IfcTopologicalRepresentationItem IfcTopologyRepresentation IfcToroidalSurface IfcTrackElement IfcTrackElementType " +
"IfcTransformer IfcTransformerType IfcTransportationDevice IfcTransportationDeviceType IfcTransportElement " +
"IfcTransportElementType IfcTrapeziumProfileDef IfcTreatmentDevice IfcTriangulatedFaceSet IfcTriangulatedIrregularNetwork " +
"IfcTrimmedCurve IfcTShapeProfileDef IfcTubeBundle IfcTubeBundleType IfcTwoDirectionRepeatFactor " +
"IfcTypeObject IfcTypeProcess IfcTypeProduct IfcTypeResource IfcUnitaryControlElement " +
"IfcUnitaryControlElementType IfcUnitaryEquipment IfcUnitaryEquipmentType IfcUnitAssignment IfcUnitHeater " +
"IfcUShapeProfileDef IfcValve IfcValveType IfcVector IfcVehicle " +
"IfcVehicleType IfcVertex IfcVertexBasedTextureMap IfcVertexLoop IfcVertexPoint " +
"IfcVibrationDamper IfcVibrationDamperType IfcVibrationIsolator IfcVibrationIsolatorType IfcVirtualElement " +
"IfcVirtualGridIntersection IfcVoidingFeature IfcWall IfcWallElementedCase IfcWallStandardCase " +
"IfcWallType IfcWasteTerminal IfcWasteTerminalType IfcWaterProperties IfcWindow " +
"IfcWindowLiningProperties IfcWindowPanelProperties IfcWindowStandardCase IfcWindowStyle IfcWindowType " +
"IfcWorkCalendar IfcWorkControl IfcWorkOrder IfcWorkPlan IfcWorkSchedule " +
"IfcWorkTime IfcZone IfcZShapeProfileDef ").Split(new char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Split the same way as Entities, with RemoveEmptyEntries dropping the empty piece left by the
    /// final trailing space. Most entries are bare measure names such as PositiveLength or
    /// ThermalTransmittance. Thirteen entries carry the Ifc prefix: IfcPerson, IfcTimeSeries,
    /// IfcMaterial, IfcMaterialDefinition, IfcExternalReference, IfcCalendarDate, IfcOrganization,
    /// IfcDateAndTime, IfcLocalTime, IfcClassificationReference, IfcDocumentReference, IfcCostValue
    /// and IfcRelaxation. Each of those also appears in Entities. LocalTime and IfcLocalTime are
    /// separate entries, as are ClassificationReference and IfcClassificationReference, so a match
    /// that adds or strips the prefix finds two candidates. The order is not alphabetical: it
    /// starts Label, Text, Boolean.
    /// </summary>
    public static readonly string[] PropertyTypes = ("Label Text Boolean Integer Real PositiveLength PositiveRatio PlaneAngle Area Identifier Count ThermodynamicTemperature Length " +
"Ratio ThermalTransmittance VolumetricFlowRate Logical Power ClassificationReference Frequency PositivePlaneAngle ElectricCurrent ElectricVoltage " +
"Volume LuminousFlux Force Pressure ColorTemperature Currency ElectricalEfficacy LuminousIntensity Illuminance NormalisedRatio " +
"LinearVelocity MassDensity IfcPerson IfcTimeSeries Torque IfcMaterial Mass SoundPower Time LocalTime Energy " +
"LinearForce PlanarForce Monetary ThermalConductivity IfcMaterialDefinition RotationalFrequency AreaDensity Date IfcExternalReference MassFlowRate " +
"ElectricResistance MassPerLength IfcCalendarDate IfcOrganization SpecificHeatCapacity MolecularWeight HeatingValue IsothermalMoistureCapacity VaporPermeability " +
"MoistureDiffusivity DynamicViscosity ModulusOfElasticity ThermalExpansionCoefficient IonConcentration PH DateTime IfcDateAndTime IfcLocalTime " +
"IfcClassificationReference NonNegativeLength MomentOfInertia WarpingConstant SectionModulus Duration ElectricConductance TemperatureRateOfChange " +
"RadioActivity SoundPressure HeatFluxDensity ComplexNumber ThermalResistance Numeric ElectricCapacitance URIReference Acceleration SoundPowerLevel " +
"IntegerCountRate IfcDocumentReference ElectricCharge Inductance AngularVelocity IfcCostValue IfcRelaxation FrictionLoss LinearMoment " +
"LinearStiffness CostPerArea ApparentPowerDensity CostRateEnergy CostRatePower Efficacy Luminance ElectricalPowerDensity PowerPerLength " +
"ElectricalResistivity HeatCapacityPerArea ThermalGradientCoefficientForMoistureCapacity ThermalMass AirFlowDensity AirFlowDividedByCoolingLoad AirFlowDividedByVolume " +
"AreaDividedByCoolingLoad AreaDividedByHeatingLoad CoolingLoadDividedByArea CoolingLoadDividedByVolume FlowPerPower HvacFriction HeatingLoadDividedByArea " +
"HeatingLoadDividedByVolume PowerPerFlow PipingFriction AreaSpringCoefficient LineSpringCoefficient MassPerUnitArea ReinforcementAreaPerUnitLength RotationalLineSpringCoefficient " +
"RotationalPointSpringCoefficient UnitWeight ").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Unlike the other arrays, this split omits RemoveEmptyEntries. That works only because the
    /// literal has single spaces and no trailing space, giving exactly six entries. Adding a
    /// trailing space would produce a seventh, empty entry. Putting IfcProperty in front of each
    /// entry gives a name in Entities: SingleValue becomes IfcPropertySingleValue, and BoundedValue
    /// becomes IfcPropertyBoundedValue. The same holds for all six entries.
    /// </summary>
    public static readonly string[] ValueTypes = ("SingleValue EnumeratedValue ListValue ReferenceValue TableValue BoundedValue").Split(new char [] { ' ' });
  }
}
